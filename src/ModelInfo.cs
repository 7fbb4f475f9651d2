/// <summary>
///     Describes a downloadable speech model.
/// </summary>
/// <param name="Id">Model identifier.</param>
/// <param name="DisplayName">Name shown to the user.</param>
/// <param name="Language">Language the model recognizes.</param>
/// <param name="DownloadUrl">Location the model is downloaded from.</param>
/// <param name="SizeBytes">Download size in bytes.</param>
/// <param name="FolderName">Folder the model is unpacked into.</param>
/// <param name="License">License of the model; defaults to Apache 2.0.</param>
public sealed record ModelInfo(
    string Id,
    string DisplayName,
    string Language,
    string DownloadUrl,
    long SizeBytes,
    string FolderName,
    string License = "Apache 2.0");
