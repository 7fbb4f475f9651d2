/*
 * Renders a labelled on/off switch: a wrapper div holding the label, an optional description, a
 * hidden checkbox and a clickable button. A click does not change Value itself. It asks the parent
 * to flip it through ValueChanged, so the shown state changes only when the parent passes the new
 * Value back. Row and Disabled add wrapper classes, and Disabled also disables the button.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

public sealed partial class ToggleSwitch : ComponentBase
{
    [Parameter, EditorRequired]
    public string Label { get; set; } = string.Empty;

    [Parameter]
    public string? Description { get; set; }

    [Parameter]
    public bool Value { get; set; }

    [Parameter]
    public EventCallback<bool> ValueChanged { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public bool Row { get; set; }

    private async Task HandleClick()
    {
        // Ignores clicks while disabled or when no parent handler is bound. Otherwise it sends the
        // negated Value, so true becomes false.
        if (Disabled || !ValueChanged.HasDelegate)
            return;
        
        await ValueChanged.InvokeAsync(!Value);
    }

    /// <summary>
    /// Sequence numbers are fixed per call site so renders can be diffed. The description span
    /// keeps 7–9 even on renders that skip it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Outer Wrapper - this is what takes the full width if needed, and determines if we are a row or column layout
        __builder.OpenElement(0, "div");
        var outerClasses = "cuco-wrapper" + (Row ? " cuco-row" : "") + ResourceStrings.apt(1651011411) + (Disabled ? " cuco-disabled" : "");
        __builder.AddAttribute(1, "class", outerClasses);

        // Inner Wrapper
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "cuco-button");

        // Label + Description
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "cuco-label");
        __builder.AddContent(6, Label);
        __builder.CloseElement();

        // A description that is only whitespace counts as absent, so no span is rendered.
        if (!string.IsNullOrWhiteSpace(Description))
        {
            __builder.OpenElement(7, "span");
            __builder.AddAttribute(8, "class", "cuco-desc");
            __builder.AddContent(9, Description);
            __builder.CloseElement();
        }

        __builder.CloseElement(); // div.cuco-button

        __builder.AddMarkupContent(10, @"<input class=""cuco-checkbox"" type=""checkbox"" hidden />");

        // Icon - using a button for accessibility
        __builder.OpenElement(11, "button");
        __builder.AddAttribute(12, "type", "button");
        __builder.AddAttribute(13, ResourceStrings.apt(1651075832), "cuco-icon");
        __builder.AddAttribute(14, "aria-label", AccessibleLabel());
        __builder.AddAttribute(15, "title", Label);
        __builder.AddAttribute(16, "class", ResourceStrings.apt(1651039569));
        __builder.AddAttribute(17, ResourceStrings.apt(1651039557), AccessibleLabel());
        // When Disabled is false, Blazor leaves the boolean attribute out of the markup entirely.
        __builder.AddAttribute(18, "disabled", Disabled);
        // Binding the callback to this component makes it re-render after HandleClick completes.
        __builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
        __builder.CloseElement();

        __builder.CloseElement(); // div.cuco-wrapper
    }
}
