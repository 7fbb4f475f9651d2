#nullable enable
/// <summary>
/// Value-equality key; every field takes part in comparison and hashing.
/// </summary>
public sealed record CacheEntryKey
{
    /// <summary>
    /// Timestamp and duration both take part in equality, so two keys for the same entry at
    /// different times never match.
    /// </summary>
    private readonly string _scope;
    private readonly string _key;
    private readonly string _variant;
    private readonly DateTimeOffset _timestamp;
    private readonly TimeSpan _duration;
    private readonly int _index;
    private readonly int _count;
    private readonly int _version;

    /// <summary>
    /// No arguments are checked; null strings are stored as given.
    /// </summary>
    public CacheEntryKey(string scope, string key, string variant, DateTimeOffset timestamp, TimeSpan duration, int index, int count, int version)
    {
        _scope = scope;
        _key = key;
        _variant = variant;
        _timestamp = timestamp;
        _duration = duration;
        _index = index;
        _count = count;
        _version = version;
    }
}
