/*
 * Keeps one AppSettings object in memory and mirrors it to a JSON file, written indented with
 * enums as names. Each file read or write holds a one-slot semaphore, so a load, a reload and an
 * update never run their file step at the same time. Changed is raised only after the semaphore is
 * released. UpdateAsync loads first when nothing has been read, then changes the shared object in
 * place and rewrites the whole file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;

/// <summary>
///     The settings store: one <see cref="AppSettings"/> loaded from and saved to settings.json in the app
///     data folder. LoadAsync loads once, UpdateAsync applies a change and saves, ReloadAsync reloads.
/// </summary>
public interface ISettingsStore
{
    event EventHandler? Changed;

    AppSettings Current { get; }

    AppSettings GetSettings();

    AppSettings GetCurrent();

    AppSettings GetConfig();

    Task LoadAsync(CancellationToken cancellationToken = default);

    Task UpdateAsync(Action<AppSettings> update, CancellationToken cancellationToken = default);

    Task ReloadAsync(CancellationToken cancellationToken = default);
}

public sealed class SettingsStore(ILogger<SettingsStore> logger) : ISettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _path = Path.Combine(FileSystem.AppDataDirectory, "settings.json");
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set by every read that got the semaphore, even one that fell back to defaults or threw an
    /// I/O error. After that, LoadAsync skips and only ReloadAsync reads again.
    /// </summary>
    private bool _loaded;

    public event EventHandler? Changed;

    public AppSettings Current { get; private set; } = new();

    /// <summary>
    /// All three getters return the same Current instance, so a caller that changes it changes what
    /// the next update saves.
    /// </summary>
    public AppSettings GetSettings() => Current;

    public AppSettings GetCurrent() => Current;

    public AppSettings GetConfig() => Current;

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (_loaded) return;
        await ReadFileAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateAsync(Action<AppSettings> update, CancellationToken cancellationToken = default)
    {
        await LoadAsync(cancellationToken).ConfigureAwait(false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The change is applied to the live object before the write. If writing fails or is
            // cancelled, the in-memory settings keep the change while the file does not.
            update(Current);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(Current, JsonOptions), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public Task ReloadAsync(CancellationToken cancellationToken = default) => ReadFileAsync(cancellationToken);

    private async Task ReadFileAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A file that holds the JSON literal null also yields defaults.
            Current = File.Exists(_path)
                ? JsonSerializer.Deserialize<AppSettings>(await File.ReadAllTextAsync(_path, cancellationToken).ConfigureAwait(false), JsonOptions) ?? new AppSettings()
                : new AppSettings();
        }
        catch (JsonException exception)
        {
            logger.LogWarning(exception, "Settings file is unreadable; defaults are used.");
            Current = new AppSettings();
        }
        finally
        {
            _loaded = true;
            _gate.Release();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
