/*
 * Turns a list of parsed markdown blocks into a Blazor render tree inside one wrapper element that
 * carries CssClass. Each block gets a branch chosen by its kind. Text blocks take their inline
 * markup from RenderInline. Code blocks add a header with the language, a copy button and a body
 * built by RenderCode. The copy button calls CopyToClipboardAsync, whose _copiedCode value the
 * next render uses to pick the button's label.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel.DataTransfer;

public sealed partial class MarkdownView : ComponentBase
{
    private string? _parsedText;
    /// <summary>
    /// This is set only after a successful clipboard write. It is compared by string value, so
    /// every block whose code matches shows the copied label.
    /// </summary>
    private string? _copiedCode;
    /// <summary>
    /// This starts as an empty array rather than null, so code that reads it can enumerate it
    /// without a null check.
    /// </summary>
    private IReadOnlyList<MarkdownBlock> _blocks = Array.Empty<MarkdownBlock>();

    [Parameter]
    public string? Text { get; set; }

    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals, as Blazor diffing requires. Blocks in the loop reuse
    /// the same numbers and are matched by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no blocks nothing is emitted, not even the wrapper element.
        if (Blocks.Count > 0)
        {
            builder.OpenElement(0, "");
            builder.AddAttribute(1, "", CssClass);
            foreach (var block in Blocks)
            {
                switch (block.Kind)
                {
                    case BlockKind.Heading:
                        builder.OpenElement(2, "");
                        builder.AddAttribute(3, "", "");
                        // The MarkupString cast inserts RenderInline's result as raw markup with
                        // no HTML encoding, so any escaping the text needs has to happen inside
                        // RenderInline.
                        builder.AddContent(4, (MarkupString)RenderInline(block));
                        builder.CloseElement();
                        break;
                    case BlockKind.Divider:
                        builder.AddMarkupContent(5, "");
                        break;
                    case BlockKind.Quote:
                        builder.OpenElement(6, "");
                        builder.AddAttribute(7, "", "");
                        builder.AddContent(8, (MarkupString)RenderInline(block));
                        builder.CloseElement();
                        break;
                    case BlockKind.Bullet:
                    // Bullet and numbered items share one layout and differ only in block.Marker,
                    // which AddContent writes as encoded text.
                    case BlockKind.Numbered:
                        builder.OpenElement(9, "");
                        builder.AddAttribute(10, "", "");
                        builder.OpenElement(11, "");
                        builder.AddAttribute(12, "", "");
                        builder.AddContent(13, block.Marker);
                        builder.CloseElement();
                        builder.AddMarkupContent(14, "");
                        builder.OpenElement(15, "");
                        builder.AddAttribute(16, "", "");
                        builder.AddContent(17, (MarkupString)RenderInline(block));
                        builder.CloseElement();
                        builder.CloseElement();
                        break;
                    case BlockKind.Code:
                        builder.OpenElement(18, "");
                        builder.AddAttribute(19, "", "");
                        builder.OpenElement(20, "");
                        builder.AddAttribute(21, "", "");
                        builder.OpenElement(22, "");
                        builder.AddAttribute(23, "", "");
                        builder.AddContent(24, block.Language ?? "");
                        builder.CloseElement();
                        builder.AddMarkupContent(25, "");
                        builder.OpenElement(26, "");
                        builder.AddAttribute(27, "", "");
                        builder.AddAttribute(28, "", "");
                        builder.AddAttribute(29, "", "");
                        // The lambda captures this iteration's block, so each button copies its
                        // own code. Because the callback is created with this component as
                        // receiver, Blazor re-renders after the task completes, which shows the
                        // updated _copiedCode.
                        builder.AddAttribute(30, "", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyToClipboardAsync(block.Code)));
                        builder.OpenComponent<IconComponent>(31);
                        builder.AddComponentParameter(32, "", "");
                        builder.AddComponentParameter(33, "", 11);
                        builder.CloseComponent();
                        builder.AddMarkupContent(34, "");
                        // The label is chosen by comparing this block's code with the last
                        // successfully copied text.
                        builder.AddContent(35, _copiedCode == block.Code ? "" : "");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(36, "");
                        builder.OpenElement(37, "");
                        builder.AddAttribute(38, "", "");
                        builder.OpenElement(39, "");
                        // RenderCode output is likewise inserted unencoded.
                        builder.AddContent(40, (MarkupString)RenderCode(block));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        break;
                    // Any kind not listed above, including plain paragraphs, renders as a single
                    // element holding its inline markup.
                    default:
                        builder.OpenElement(41, "");
                        builder.AddAttribute(42, "", "");
                        builder.AddContent(43, (MarkupString)RenderInline(block));
                        builder.CloseElement();
                        break;
                }
            }
            builder.CloseElement();
        }
    }

    private async Task CopyToClipboardAsync(string? text)
    {
        // Null or empty code leaves both the clipboard and _copiedCode untouched.
        if (string.IsNullOrEmpty(text)) return;
        // A clipboard exception is swallowed, so _copiedCode keeps its previous value and no label
        // changes.
        try
        {
            await Clipboard.Default.SetTextAsync(text);
            _copiedCode = text;
        }
        catch
        {
        }
    }
}
