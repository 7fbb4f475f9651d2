/*
 * Renders a spinner in two levels: an outer element classed by GetContainerClass wrapping an inner
 * element classed by GetSpinnerClass, with seven fixed attributes and fixed markup content. Tag
 * names, attribute names and values all come from ResourceStrings, and Size defaults to a resource
 * string.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
#nullable enable
public sealed partial class LoadingSpinner : ComponentBase
{
    [Parameter]
    public string Size { get; set; } = ResourceStrings.Get(1651037241);

    [Parameter]
    public bool Flat { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The class attribute name is fetched once and used on both elements.
        string classAttribute = ResourceStrings.Get(1651075993);

        // Sequence numbers 0 to 11 are literal constants, so Blazor's differ can match each frame
        // to the same frame on later renders.
        builder.OpenElement(0, ResourceStrings.Get(1651075987));
        builder.AddAttribute(1, classAttribute, GetContainerClass());

        builder.OpenElement(2, ResourceStrings.Get(1650986014));
        builder.AddAttribute(3, ResourceStrings.Get(1650986062), ResourceStrings.Get(1650986168));
        builder.AddAttribute(4, classAttribute, GetSpinnerClass());
        builder.AddAttribute(5, ResourceStrings.Get(1650986152), ResourceStrings.Get(1650986135));
        builder.AddAttribute(6, ResourceStrings.Get(1650986114), ResourceStrings.Get(1650986127));
        builder.AddAttribute(7, ResourceStrings.Get(1650986210), ResourceStrings.Get(1651037222));
        builder.AddAttribute(8, ResourceStrings.Get(1650986193), ResourceStrings.Get(1650986186));
        builder.AddAttribute(9, ResourceStrings.Get(1650996022), ResourceStrings.Get(1650986186));
        builder.AddAttribute(10, ResourceStrings.Get(1650996008), ResourceStrings.Get(1650995998));
        builder.AddMarkupContent(11, ResourceStrings.Get(1651037228));
        builder.CloseElement();

        builder.CloseElement();
    }
}
