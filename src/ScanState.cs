/*
 * Holds an optional current resource pair with index, count and total counters.
 */
#nullable enable
internal sealed class ScanState
{
    private ResourcePair? _current;
    private int _index;
    private int _count;
    private int _total;
}
