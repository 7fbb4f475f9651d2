/// <summary>
/// Index defaults to 0, and Model, Language and Prompt default to null.
/// </summary>
public sealed record TranscriptionRequest(
    BlockKind Kind,
    IReadOnlyList<RequestOptions> Options,
    int Index = 0,
    string? Model = null,
    string? Language = null,
    string? Prompt = null);
