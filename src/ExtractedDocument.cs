/// <summary>
///     Text extracted from a document together with its format.
/// </summary>
/// <param name="Text">Extracted text.</param>
/// <param name="Format">Format of the source document.</param>
public sealed record ExtractedDocument(string Text, DocumentFormat Format);
