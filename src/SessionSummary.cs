#nullable enable
/// <summary>
/// A saved session's summary row; every field takes part in comparison and hashing.
/// </summary>
public sealed record SessionSummary
{
    /// <summary>
    /// Timestamp and duration both take part in equality, so two summaries of the same session at
    /// different times never match.
    /// </summary>
    private readonly string _title;
    private readonly string _id;
    private readonly string _playbookName;
    private readonly DateTimeOffset _startedAt;
    private readonly TimeSpan _duration;
    private readonly int _turnCount;
    private readonly int _exchangeCount;
    private readonly int _wordCount;

    /// <summary>
    /// No arguments are checked; null strings are stored as given.
    /// </summary>
    public SessionSummary(string title, string id, string playbookName, DateTimeOffset startedAt, TimeSpan duration, int turnCount, int exchangeCount, int wordCount)
    {
        _title = title;
        _id = id;
        _playbookName = playbookName;
        _startedAt = startedAt;
        _duration = duration;
        _turnCount = turnCount;
        _exchangeCount = exchangeCount;
        _wordCount = wordCount;
    }

    /// <summary>The session's id.</summary>
    public string Id => _id;

    public string Title => _title;

    public string PlaybookName => _playbookName;

    public DateTimeOffset StartedAt => _startedAt;

    public TimeSpan Duration => _duration;

    /// <summary>The number of transcript segments.</summary>
    public int TurnCount => _turnCount;

    public int ExchangeCount => _exchangeCount;

    public int WordCount => _wordCount;

    public string GetId() => _id;

    public string GetTitle() => _title;

    /// <summary>The playbook's name.</summary>
    public string GetPlaybookName() => _playbookName;

    /// <summary>The number of AI exchanges.</summary>
    public int GetExchangeCount() => _exchangeCount;

    public int GetWordCount() => _wordCount;

    public TimeSpan GetDuration() => _duration;

    public DateTimeOffset GetStartedAt() => _startedAt;
}
