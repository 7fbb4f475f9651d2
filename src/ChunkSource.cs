/// <summary>
///     Speech-detection thresholds used when splitting audio into chunks.
/// </summary>
internal sealed partial class ChunkSource : IEquatable<ChunkSource>
{
    private int silenceThreshold = 255;
    private int silenceChunks = 12;
    private int maxChunkFrames = 96;
    private int minUtteranceFrames = 10;
    private int minSpeechRun = 4;

    private static readonly ChunkSource DefaultInstance = new();

    /// <inheritdoc />
    public bool Equals(ChunkSource? other)
    {
        // Both Equals overloads go through AreEqual, so typed and object equality agree.
        return AreEqual(this, other);
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        return AreEqual(this, obj as ChunkSource);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Each step multiplies by -1521134295 and adds the next member's hash; overflow wraps
        // unless checked arithmetic is on.
        return ((((-8832819 + EqualityContract().GetHashCode()) * -1521134295
                  + SilenceThreshold().GetHashCode()) * -1521134295
                 + SilenceChunks().GetHashCode()) * -1521134295
                + MaxChunkFrames().GetHashCode()) * -1521134295
               + MinUtteranceFrames().GetHashCode();
    }
}
