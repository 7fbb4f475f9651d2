/*
 * Stores named API keys in one JSON dictionary file in app data. Every read loads and parses the
 * whole file again, with nothing cached in memory. Every change goes through ChangeAsync, which
 * loads the file, applies the edit and rewrites the whole file while holding a one-slot semaphore.
 * GetApiKeyAsync reads the same way as ReadAsync, and IsAvailableAsync and ProbeAsync give the
 * same answer as ExistsAsync.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;

/// <summary>
///     Secret store for API keys by name, kept in keys.json in the app data folder. Every member works on the
///     same store: WriteAsync writes, the Read/GetApiKey names read, the
///     Exists/IsAvailable/Probe names tell whether a key is set.
/// </summary>
public interface IKeyStore
{
    Task WriteAsync(string name, string value, CancellationToken cancellationToken = default);

    Task<string?> ReadAsync(string name, CancellationToken cancellationToken = default);

    Task<string?> GetApiKeyAsync(string name, CancellationToken cancellationToken = default);

    Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default);

    Task<bool> IsAvailableAsync(string name, CancellationToken cancellationToken = default);

    Task<bool> ProbeAsync(string name, CancellationToken cancellationToken = default);

    Task RemoveAsync(string name, CancellationToken cancellationToken = default);
}

public sealed class KeyStore : IKeyStore
{
    private readonly string _path = Path.Combine(FileSystem.AppDataDirectory, "keys.json");
    /// <summary>
    /// Serializes load, edit and write cycles within this instance, so two concurrent changes
    /// cannot overwrite each other's edit. Reads do not wait on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<string?> ReadAsync(string name, CancellationToken cancellationToken = default) =>
        (await LoadAsync(cancellationToken).ConfigureAwait(false)).GetValueOrDefault(name);

    /// <summary>
    /// The value is trimmed before it is stored, so " sk1 " is saved as "sk1".
    /// </summary>
    public Task WriteAsync(string name, string value, CancellationToken cancellationToken = default) =>
        ChangeAsync(keys => keys[name] = value.Trim(), cancellationToken);

    public Task<string?> GetApiKeyAsync(string name, CancellationToken cancellationToken = default) => ReadAsync(name, cancellationToken);

    /// <summary>
    /// An empty or whitespace value counts as not set. Writing "  " stores "" after trimming, and
    /// ExistsAsync then returns false.
    /// </summary>
    public async Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default) =>
        !string.IsNullOrWhiteSpace(await ReadAsync(name, cancellationToken).ConfigureAwait(false));

    public Task<bool> IsAvailableAsync(string name, CancellationToken cancellationToken = default) => ExistsAsync(name, cancellationToken);

    public Task<bool> ProbeAsync(string name, CancellationToken cancellationToken = default) => ExistsAsync(name, cancellationToken);

    /// <summary>
    /// Removing a name that is not present leaves the dictionary unchanged, but the file is still
    /// rewritten, and created if it was missing.
    /// </summary>
    public Task RemoveAsync(string name, CancellationToken cancellationToken = default) =>
        ChangeAsync(keys => keys.Remove(name), cancellationToken);

    /// <summary>
    /// A missing file, or a file containing JSON null, yields an empty dictionary.
    /// </summary>
    private async Task<Dictionary<string, string>> LoadAsync(CancellationToken cancellationToken) =>
        File.Exists(_path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(_path, cancellationToken).ConfigureAwait(false)) ?? []
            : [];

    private async Task ChangeAsync(Action<Dictionary<string, string>> change, CancellationToken cancellationToken)
    {
        // The wait is outside the try block, so if it is cancelled no slot was taken and the
        // finally block with Release is never reached.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var keys = await LoadAsync(cancellationToken).ConfigureAwait(false);
            change(keys);
            await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(keys), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
