/// <summary>
///     The Vosk models the app offers. Download URLs are relative, so the "ModelDownloads" HTTP client's base
///     address (configuration key "Servers:Models") decides where archives come from.
/// </summary>
public static class ModelCatalog
{
    public static IReadOnlyList<ModelInfo> All { get; } =
    [
        new("en-us-small", "English (US), small", "en", "vosk-model-small-en-us-0.15.zip", 40_000_000L, "vosk-model-small-en-us-0.15"),
        new("de-small", "German, small", "de", "vosk-model-small-de-0.15.zip", 45_000_000L, "vosk-model-small-de-0.15"),
        new("fr-small", "French, small", "fr", "vosk-model-small-fr-0.22.zip", 41_000_000L, "vosk-model-small-fr-0.22"),
        new("es-small", "Spanish, small", "es", "vosk-model-small-es-0.42.zip", 39_000_000L, "vosk-model-small-es-0.42"),
    ];

    /// <summary>The model with this id; an unknown, empty or null id gives the English default.</summary>
    public static ModelInfo Find(string? id) =>
        All.FirstOrDefault(model => string.Equals(model.Id, id, StringComparison.OrdinalIgnoreCase)) ?? All[0];

    /// <summary>The model for a language such as "de" or "de-DE" (by its first two letters); English by default.</summary>
    public static ModelInfo ForLanguage(string language) =>
        All.FirstOrDefault(model => language.StartsWith(model.Language, StringComparison.OrdinalIgnoreCase)) ?? All[0];

    public static string GetId(this ModelInfo model) => model.Id;

    public static string GetName(this ModelInfo model) => model.DisplayName;

    public static string GetLanguage(this ModelInfo model) => model.Language;

    public static long GetSize(this ModelInfo model) => model.SizeBytes;
}
