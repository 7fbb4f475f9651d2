using System.Text;
using Microsoft.AspNetCore.Components.Rendering;

public sealed partial class SessionsPage
{
    /// <summary>The listed sessions whose title or playbook name holds the filter text, ignoring case.</summary>
    private IEnumerable<SessionSummary> FilteredSessions => sessions.Where(entry =>
        entry.Title.Contains(filterValue, StringComparison.OrdinalIgnoreCase) ||
        entry.PlaybookName.Contains(filterValue, StringComparison.OrdinalIgnoreCase));

    /// <summary>The words transcribed across the listed sessions.</summary>
    private int TotalWordCount => sessions.Sum(entry => entry.WordCount);

    private void BuildPageTitle(RenderTreeBuilder builder) => builder.AddContent(0, session?.Title ?? "Sessions");

    private static string FormatDuration(TimeSpan duration) =>
        duration.TotalHours >= 1 ? $"{(int)duration.TotalHours}h {duration.Minutes:00}m" : $"{duration.Minutes}m {duration.Seconds:00}s";

    private void GoBack() => NavigationManager.NavigateTo("/sessions");

    private void ReturnToList() => NavigationManager.NavigateTo("/sessions");

    private void SetFilterValue(string? value) => filterValue = value ?? string.Empty;

    /// <summary>The session as plain text: its transcript lines, then each exchange's question and answer.</summary>
    private static string BuildCopyText(SessionRecord record)
    {
        var text = new StringBuilder();
        foreach (var segment in record.Transcript)
        {
            text.AppendLine($"[{segment.Timestamp:HH:mm:ss}] {segment.Speaker}: {segment.Text}");
        }
        foreach (var exchange in record.Exchanges)
        {
            text.AppendLine().AppendLine($"{exchange.Label}: {exchange.Question}").AppendLine(exchange.Answer);
        }
        return text.ToString();
    }
}
