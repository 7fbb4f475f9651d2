/// <summary>
/// One Markdown block: its kind and lines; Index is the heading level or the list number,
/// Language the code block's language.
/// Index defaults to 0, and Model, Language and Prompt default to null.
/// </summary>
public sealed record MarkdownBlock(
    BlockKind Kind,
    IReadOnlyList<MarkdownLine> Lines,
    int Index = 0,
    string? Model = null,
    string? Language = null,
    string? Prompt = null)
{
    public string Text => string.Join(Kind == BlockKind.Code ? "\n" : " ", Lines.Select(line => line.Text));

    public string? Code => Kind == BlockKind.Code ? Text : null;

    public string Marker => Kind == BlockKind.Numbered ? Index + "." : "•";
}

/// <summary>One source line of a Markdown block.</summary>
public sealed record MarkdownLine(string Text);

public enum BlockKind
{
    Paragraph,
    Heading,
    Divider,
    Quote,
    Bullet,
    Numbered,
    Code
}
