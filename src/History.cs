/*
 * Persists each session as its own indented JSON file in a sessions folder under app data, with
 * the file named by the record's id. SaveAsync writes a single record. Listing, summaries and
 * purging all go through LoadAllAsync, which reads every file and sorts the records newest first.
 * Deleting and clearing act on the files directly, without reading them.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;

/// <summary>
///     The session history: each finished session as one JSON file, sessions/{id}.json in the app data folder.
/// </summary>
public sealed class HistoryStore : IHistoryStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The folder is not created here. SaveAsync creates it on demand, and readers treat a missing
    /// folder as empty.
    /// </summary>
    private readonly string _folder = Path.Combine(FileSystem.AppDataDirectory, "sessions");

    public async Task SaveAsync(SessionRecord record, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_folder);
        // File.Create truncates an existing file, so saving a record whose Id is already stored
        // replaces that session's file.
        await using var stream = File.Create(PathOf(record.Id));
        await JsonSerializer.SerializeAsync(stream, record, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Summaries keep LoadAllAsync's newest-first order. The exchange count is taken from the
    /// record's Exchanges list.
    /// </summary>
    public async Task<IReadOnlyList<SessionSummary>> ListAsync(CancellationToken cancellationToken = default) =>
        (await LoadAllAsync(cancellationToken).ConfigureAwait(false))
        .Select(record => new SessionSummary(record.Title, record.Id, record.PlaybookName, record.StartedAt, record.Duration,
            record.TurnCount, record.Exchanges.Count, record.WordCount))
        .ToList();

    /// <summary>The same list, newest first; the home page takes the few it shows.</summary>
    public Task<IReadOnlyList<SessionSummary>> ListRecentAsync(CancellationToken cancellationToken = default) => ListAsync(cancellationToken);

    public async Task<SessionRecord?> GetAsync(string id, CancellationToken cancellationToken = default) =>
        File.Exists(PathOf(id)) ? await ReadAsync(PathOf(id), cancellationToken).ConfigureAwait(false) : null;

    public Task DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        File.Delete(PathOf(id));
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        // Removes the folder recursively, including any other files in it. The next SaveAsync
        // recreates it.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        return Task.CompletedTask;
    }

    public async Task<int> PurgeAsync(int retentionDays, CancellationToken cancellationToken = default)
    {
        // With retentionDays 0 the cutoff is the current moment, so every session that started
        // before this call is removed.
        var cutoff = DateTimeOffset.Now.AddDays(-retentionDays);
        var expired = (await LoadAllAsync(cancellationToken).ConfigureAwait(false)).Where(record => record.StartedAt < cutoff).ToList();
        foreach (var record in expired) File.Delete(PathOf(record.Id));
        return expired.Count;
    }

    /// <summary>
    /// The id becomes the file name, so id "abc" maps to sessions/abc.json.
    /// </summary>
    private string PathOf(string id) => Path.Combine(_folder, id + ".json");

    /// <summary>Every saved session, newest first.</summary>
    private async Task<List<SessionRecord>> LoadAllAsync(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_folder)) return [];
        var records = new List<SessionRecord>();
        foreach (var file in Directory.EnumerateFiles(_folder, "*.json"))
        {
            records.Add(await ReadAsync(file, cancellationToken).ConfigureAwait(false));
        }
        // The files are sorted by StartedAt because Directory.EnumerateFiles returns them in no
        // guaranteed order.
        return records.OrderByDescending(record => record.StartedAt).ToList();
    }

    private static async Task<SessionRecord> ReadAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return (await JsonSerializer.DeserializeAsync<SessionRecord>(stream, JsonOptions, cancellationToken).ConfigureAwait(false))!;
    }
}
