public sealed partial class HomePage
{
    /// <summary>The playbooks the home page lists: every named one, built-in or custom.</summary>
    private static bool HasName(PersonaPreset preset) => !string.IsNullOrWhiteSpace(preset.Name);

    /// <summary>A session's transcribed words.</summary>
    private static int WordCountOf(SessionSummary run) => run.WordCount;

    /// <summary>A session's AI exchanges.</summary>
    private static int ExchangeCountOf(SessionSummary run) => run.ExchangeCount;

    private static TimeSpan TotalDuration(TimeSpan total, SessionSummary run) => total + run.Duration;

    private static string FormatDuration(TimeSpan duration) =>
        duration.TotalHours >= 1 ? $"{(int)duration.TotalHours}h {duration.Minutes:00}m" : $"{duration.Minutes}m {duration.Seconds:00}s";

    private static string GateMark(bool done) => done ? "✓" : "•";

    /// <summary>Opens the session history.</summary>
    private void OpenSessions() => NavigationManager.NavigateTo("/sessions");

    private void OpenPlaybooks() => NavigationManager.NavigateTo("/playbooks");

    private void OpenSources() => NavigationManager.NavigateTo("/sources");

    /// <summary>Opens the live page on the playbook.</summary>
    private void OpenLiveSession(string playbookId) => NavigationManager.NavigateTo("/live?playbook=" + Uri.EscapeDataString(playbookId));
}
