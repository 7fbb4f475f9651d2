/*
 * Renders a one-line status: a wrapper whose class ends in a suffix chosen by Ok, an icon whose
 * name depends on Ok, fixed markup, then Text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
#nullable enable
public sealed class StatusMessage : ComponentBase
{
    [Parameter]
    public bool Ok { get; set; }

    [Parameter]
    public string? Text { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Null, empty or whitespace-only Text returns before any frame is added, so nothing
        // renders.
        if (string.IsNullOrWhiteSpace(Text))
            return;

        builder.OpenElement(0, ResourceStrings.Get(1651055949));
        builder.AddAttribute(1, ResourceStrings.Get(1651075993),
            ResourceStrings.Get(1651040208) + (Ok ? ResourceStrings.Get(1651076186) : ResourceStrings.Get(1651053102)));
        builder.OpenComponent<IconComponent>(2);
        builder.AddComponentParameter(3, ResourceStrings.Get(1651076137),
            Ok ? ResourceStrings.Get(1651055641) : ResourceStrings.Get(1651055783));
        builder.AddComponentParameter(4, ResourceStrings.Get(1651076108), 12);
        builder.CloseComponent();
        builder.AddMarkupContent(5, ResourceStrings.Get(1651111034));
        // Text goes in through AddContent, so it is shown as escaped text, not markup.
        builder.AddContent(6, Text);
        builder.CloseElement();
    }
}
