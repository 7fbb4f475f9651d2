/// <summary>
/// One piece of a transcript: speaker role, text, timestamp, duration, a final flag and an optional
/// error. Id defaults to the first 12 characters of a new GUID. SpeakerLabel maps Microphone,
/// SystemAudio and any other role to resource text.
/// </summary>
public sealed class TranscriptSegment
{
    public string Id { get; set; } = Guid.NewGuid().ToString(ResourceStrings.Get(1651096009)).Substring(0, 12);

    public SpeakerRole Speaker { get; set; }

    public string Text { get; set; } = string.Empty;

    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;

    public double DurationSeconds { get; set; }

    public bool IsFinal { get; set; } = true;

    public string? Error { get; set; }

    public string SpeakerLabel => Speaker switch
    {
        SpeakerRole.Microphone => ResourceStrings.Get(1651089141),
        SpeakerRole.SystemAudio => ResourceStrings.Get(1651206081),
        _ => ResourceStrings.Get(1651205687)
    };
}
