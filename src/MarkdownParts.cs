/*
 * Turns Markdown text into typed blocks and renders inline markup as HTML-escaped text. Parse
 * works line by line: a fence collects raw lines until the closing fence, blank lines and
 * block-level lines end the current paragraph, and all other lines join it. Blocks caches the
 * parse until Text changes. RenderInline and RenderCode encode every piece of text, so only the
 * tags they add reach the output as markup.
 */
using System.Net;
using System.Text.RegularExpressions;

public sealed partial class MarkdownView
{
    /// <summary>
    /// The alternatives are tried in order: backtick code, double-star bold, single-star italic not
    /// next to a word character or star, and underscore italic not inside a word. In
    /// "snake_case_name" the lookbehind blocks any underscore italic.
    /// </summary>
    private static readonly Regex InlinePattern = new(@"`([^`]+)`|\*\*(.+?)\*\*|(?<![\w*])\*([^*\s][^*]*?)\*(?!\w)|(?<!\w)_([^_\s][^_]*?)_(?!\w)", RegexOptions.Compiled);
    /// <summary>
    /// "2) Next" matches with number 2 and text "Next". "2.Next" does not match because whitespace
    /// is required after the marker.
    /// </summary>
    private static readonly Regex NumberedPattern = new(@"^(\d+)[.)]\s+(.*)$", RegexOptions.Compiled);

    private string CssClass => ("markdown " + Class).Trim();

    private IReadOnlyList<MarkdownBlock> Blocks
    {
        get
        {
            // The text is parsed again only when Text changes, and a null Text is parsed as an
            // empty string.
            if (_parsedText != Text)
            {
                _parsedText = Text;
                _blocks = Parse(Text ?? string.Empty);
            }
            return _blocks;
        }
    }

    /// <summary>Splits Markdown into blocks: headings, dividers, quotes, bullets, numbered items, fenced code and paragraphs.</summary>
    internal static IReadOnlyList<MarkdownBlock> Parse(string text)
    {
        var blocks = new List<MarkdownBlock>();
        var paragraph = new List<MarkdownLine>();
        void FlushParagraph()
        {
            if (paragraph.Count > 0) blocks.Add(new MarkdownBlock(BlockKind.Paragraph, paragraph.ToList()));
            paragraph.Clear();
        }

        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            // Code lines keep their untrimmed text. A fence that is never closed takes every
            // remaining line.
            if (line.StartsWith("```"))
            {
                FlushParagraph();
                var code = new List<MarkdownLine>();
                while (++i < lines.Length && !lines[i].Trim().StartsWith("```")) code.Add(new MarkdownLine(lines[i]));
                // "```csharp" gives the language "csharp", and a bare fence gives null.
                var language = line[3..].Trim();
                blocks.Add(new MarkdownBlock(BlockKind.Code, code, Language: language.Length == 0 ? null : language));
                continue;
            }
            if (line.Length == 0) { FlushParagraph(); continue; }
            // "### Title" becomes a level 3 heading with the text "Title". "#Title" and a run of
            // seven hashes fall through to the checks below.
            var heading = line.TakeWhile(c => c == '#').Count();
            var numbered = NumberedPattern.Match(line);
            MarkdownBlock? block =
                heading is > 0 and <= 6 && line.Length > heading && line[heading] == ' ' ? new(BlockKind.Heading, [new(line[heading..].Trim())], heading)
                : line.Length >= 3 && line.All(c => c == '-') || line.Length >= 3 && line.All(c => c == '*') ? new(BlockKind.Divider, [])
                : line.StartsWith('>') ? new(BlockKind.Quote, [new(line[1..].Trim())])
                : line.Length > 2 && (line[0] is '-' or '*' or '+') && line[1] == ' ' ? new(BlockKind.Bullet, [new(line[2..].Trim())])
                : numbered.Success ? new(BlockKind.Numbered, [new(numbered.Groups[2].Value)], int.Parse(numbered.Groups[1].Value))
                : null;
            // Any line that matches no block kind joins the open paragraph in trimmed form.
            if (block is null) { paragraph.Add(new MarkdownLine(line)); continue; }
            FlushParagraph();
            blocks.Add(block);
        }
        FlushParagraph();
        return blocks;
    }

    /// <summary>The block's text, HTML-escaped, with inline code, bold and italic turned into markup.</summary>
    internal static string RenderInline(MarkdownBlock block)
    {
        var text = block.Text;
        var html = new System.Text.StringBuilder();
        var position = 0;
        foreach (Match match in InlinePattern.Matches(text))
        {
            html.Append(WebUtility.HtmlEncode(text[position..match.Index]));
            // The group that succeeded picks the tag. Groups 3 and 4 both become em: 3 is the star
            // form and 4 the underscore form.
            var (tag, group) = match.Groups[1].Success ? ("code", 1) : match.Groups[2].Success ? ("strong", 2) : ("em", match.Groups[3].Success ? 3 : 4);
            html.Append('<').Append(tag).Append('>').Append(WebUtility.HtmlEncode(match.Groups[group].Value)).Append("</").Append(tag).Append('>');
            // Text between matches is encoded on the next pass, and the tail after the last match
            // is encoded in the return.
            position = match.Index + match.Length;
        }
        return html.Append(WebUtility.HtmlEncode(text[position..])).ToString();
    }

    internal static string RenderCode(MarkdownBlock block) => WebUtility.HtmlEncode(block.Code ?? string.Empty);
}
