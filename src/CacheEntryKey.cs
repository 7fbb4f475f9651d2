#nullable enable
/// <summary>
/// Value-equality key; every field takes part in comparison and hashing.
/// </summary>
public sealed record SessionSummary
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
    public SessionSummary(string scope, string key, string variant, DateTimeOffset timestamp, TimeSpan duration, int index, int count, int version)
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

    /// <summary>The session's id.</summary>
    public string Id => _key;

    public string Title => _scope;

    public string PlaybookName => _variant;

    public DateTimeOffset StartedAt => _timestamp;

    public TimeSpan Duration => _duration;

    /// <summary>The number of transcript segments.</summary>
    public int TurnCount => _index;

    public int ExchangeCount => _count;

    public int WordCount => _version;

    public string GetId() => _key;

    public string GetTitle() => _scope;

    /// <summary>The playbook's name.</summary>
    public string GetSubtitle() => _variant;

    /// <summary>The number of AI exchanges.</summary>
    public int GetCueCount() => _count;

    public int GetWordCount() => _version;

    public TimeSpan GetDuration() => _duration;

    public DateTimeOffset GetStartedAt() => _timestamp;
}
