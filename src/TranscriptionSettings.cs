/// <summary>
/// Mutable transcription options whose string properties start from ResourceStrings.apt lookups,
/// while Provider and Temperature start at their type defaults, so Temperature is 0 unless set.
/// </summary>
public sealed class TranscriptionSettings
{
    public TranscriptionProvider Provider { get; set; }

    public string BaseUrl { get; set; } = ResourceStrings.apt(1651205379);

    public string Model { get; set; } = ResourceStrings.apt(1651205476);

    public string Language { get; set; } = ResourceStrings.apt(1651005001);

    public string VocabularyHint { get; set; } = ResourceStrings.apt(1651205441);

    public double Temperature { get; set; }

    public string VoskModelId { get; set; } = ResourceStrings.apt(1651205629);
}
