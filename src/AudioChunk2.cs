/// <summary>
/// Byte buffer with read offset, optional end offset, completion and cancellation flags, and a
/// lock.
/// </summary>
internal sealed class AudioChunk2
{
    public byte[]? Data;
    public int Offset;
    public int? EndOffset;
    public bool IsComplete;
    public bool IsCancelled;
    public readonly object SyncLock = new object();
}
