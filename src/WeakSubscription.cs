/*
 * Holds weak references to a target and a source, plus an optional context.
 */
#nullable enable
internal sealed class WeakSubscription
{
    public WeakReference? WeakTarget;
    public WeakReference? WeakSource;
    public AudioChunk2? Context;
}
