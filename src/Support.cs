/// <summary>Base of the typed config entries; the constructor takes the entry's type code.</summary>
internal abstract class ConfigBase(int typeCode)
{
    /// <summary>
    /// The type code given to the constructor, fixed for the life of the entry.
    /// </summary>
    public int TypeCode { get; } = typeCode;
}

/// <summary>Base of the byte-source sessions.</summary>
internal abstract class NextByteSource
{
}

internal sealed class SessionToken
{
}

public abstract record StreamChunk;

internal sealed record ResourcePair(string Name, string Value);

internal partial struct CompositeKey
{
    public int GetValue() => _value;

    private void SetValue(int value) => _value = value;

    /// <summary>
    /// Two keys match only when both their value and their tag are equal.
    /// </summary>
    public bool Matches(CompositeKey other) => _value == other._value && _tag == other._tag;
}

internal sealed partial class SpeechThresholds
{
    public int SilenceThreshold() => silenceThreshold;

    public int SilenceChunks() => silenceChunks;

    public int MaxChunkFrames() => maxChunkFrames;

    public int MinUtteranceFrames() => minUtteranceFrames;

    public int MinSpeechRun() => minSpeechRun;

    /// <summary>
    /// Returns the static DefaultInstance field rather than building a new object.
    /// </summary>
    public static SpeechThresholds Default() => DefaultInstance;

    private Type EqualityContract() => typeof(SpeechThresholds);

    /// <summary>
    /// Equal when both are the same reference. Otherwise both must be non-null with the same
    /// contract, silence threshold, silence chunk count, maximum chunk frames and minimum utterance
    /// frames; minSpeechRun is not compared.
    /// </summary>
    private static bool AreEqual(SpeechThresholds? left, SpeechThresholds? right) =>
        ReferenceEquals(left, right) || left is not null && right is not null && left.EqualityContract() == right.EqualityContract() &&
        left.silenceThreshold == right.silenceThreshold && left.silenceChunks == right.silenceChunks &&
        left.maxChunkFrames == right.maxChunkFrames && left.minUtteranceFrames == right.minUtteranceFrames;
}
