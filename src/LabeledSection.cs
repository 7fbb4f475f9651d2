/*
 * Renders a Blazor wrapper element holding a label element with the Label text, a fixed markup
 * fragment, the child content, and, only when Hint has non-whitespace text, a hint element.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

public sealed class LabeledSection : ComponentBase {
    private string _label = string.Empty;
    [Parameter, EditorRequired] public string Label { get => _label; set => _label = value; }
    [Parameter] public string? Hint { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        // One looked-up string serves as both the label's tag name and its attribute value.
        string labelTag = ResourceStrings.apt(1651093244);

        builder.OpenElement(0, ResourceStrings.apt(1651075987));

        builder.OpenElement(1, labelTag);
        builder.AddAttribute(2, ResourceStrings.apt(1651075993), labelTag);
        builder.AddContent(3, Label);
        builder.CloseElement();

        builder.AddMarkupContent(4, ResourceStrings.apt(1650983243));
        builder.AddContent(5, ChildContent);

        // Sequence numbers stay literal constants so Blazor's diff matches frames across renders.
        if (!string.IsNullOrWhiteSpace(Hint)) {
            builder.OpenElement(6, ResourceStrings.apt(1651055949));
            builder.AddAttribute(7, ResourceStrings.apt(1651075993), ResourceStrings.apt(1651093224));
            builder.AddContent(8, Hint);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
