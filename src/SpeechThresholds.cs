/// <summary>
///     Speech-detection thresholds used when splitting audio into chunks.
/// </summary>
internal sealed partial class SpeechThresholds : IEquatable<SpeechThresholds>
{
    private int silenceThreshold = 255;
    private int silenceChunks = 12;
    private int maxChunkFrames = 96;
    private int minUtteranceFrames = 10;
    private int minSpeechRun = 4;

    /// <summary>
    /// Built once from the field initializers, so it holds the default thresholds.
    /// </summary>
    private static readonly SpeechThresholds DefaultInstance = new();

    /// <inheritdoc />
    public bool Equals(SpeechThresholds? other)
    {
        return AreEqual(this, other);
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        // A non-SpeechThresholds argument reaches AreEqual as null through the as cast.
        return AreEqual(this, obj as SpeechThresholds);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Starts from -8832819 and, for each of EqualityContract and the four threshold accessors,
        // multiplies the running total by -1521134295 before adding that value's hash.
        return ((((-8832819 + EqualityContract().GetHashCode()) * -1521134295
                  + SilenceThreshold().GetHashCode()) * -1521134295
                 + SilenceChunks().GetHashCode()) * -1521134295
                + MaxChunkFrames().GetHashCode()) * -1521134295
               + MinUtteranceFrames().GetHashCode();
    }
}
