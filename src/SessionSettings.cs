/// <summary>
///     Auto-response and session retention settings.
/// </summary>
public sealed class SessionSettings
{
    /// <summary>Gets or sets a value indicating whether replies are generated automatically.</summary>
    public bool AutoRespond { get; set; } = true;

    /// <summary>Gets or sets the debounce delay, in milliseconds, applied before auto-responding.</summary>
    public int AutoRespondDebounceMs { get; set; } = 1400;

    /// <summary>Gets or sets the number of prior conversation turns included as context.</summary>
    public int ContextTurns { get; set; } = 24;

    /// <summary>Gets or sets a value indicating whether sessions are persisted.</summary>
    public bool PersistSessions { get; set; } = true;

    /// <summary>Gets or sets the number of days to retain persisted sessions.</summary>
    public int RetentionDays { get; set; } = 90;
}
