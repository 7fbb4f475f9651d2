/*
 * Keeps user-defined persona presets in a JSON file under the app data directory and lists them
 * after the built-in presets. LoadAsync fills the in-memory list. UpsertAsync and RemoveAsync
 * change that list, write the whole list back through SaveAsync, then raise Changed. The
 * IPlaybookCatalog members forward to these methods. Every stored entry is normalized and marked
 * not built-in.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class PresetStore : IPlaybookCatalog
{
    /// <summary>
    /// Enums are written as their names rather than numbers, so the file format depends on enum
    /// member names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ILogger<PresetStore> _logger;
    private readonly string _path;
    private readonly List<PersonaPreset> _profiles = [];
    /// <summary>
    /// Set on the first LoadAsync call and never cleared, so only that call reads the file; later
    /// calls, RefreshAsync included, return at once without raising Changed.
    /// </summary>
    private bool _startupLoadQueued;
    public event EventHandler? Changed;

    public PresetStore(ILogger<PresetStore> logger)
    {
        _logger = logger;
        _path = Path.Combine(FileSystem.AppDataDirectory, "custom-profiles.json");
    }

    /// <summary>
    /// Built-ins come first, so when a custom preset shares a built-in id, FindItem returns the
    /// built-in.
    /// </summary>
    public IReadOnlyList<PersonaPreset> GetItems() => [.. BuiltInPresets.BuiltInProfiles, .. _profiles];

    /// <summary>
    /// An unknown or null id falls back to the first built-in rather than returning null.
    /// </summary>
    public PersonaPreset FindItem(string? id) =>
        GetItems().FirstOrDefault(profile => string.Equals(profile.Id, id, StringComparison.OrdinalIgnoreCase)) ?? BuiltInPresets.BuiltInProfiles[0];

    public Task RefreshAsync(CancellationToken cancellationToken = default) => LoadAsync(cancellationToken);

    public Task SaveItemAsync(PersonaPreset playbook, CancellationToken cancellationToken = default) => UpsertAsync(playbook, cancellationToken);

    public Task RemoveItemAsync(string id, CancellationToken cancellationToken = default) => RemoveAsync(id, cancellationToken);

    public async Task UpsertAsync(PersonaPreset profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile, nameof(profile));
        var index = _profiles.FindIndex(existing => string.Equals(existing.Id, profile.Id, StringComparison.OrdinalIgnoreCase));
        var next = profile.Normalize();
        next.IsBuiltIn = false;
        // The list changes before saving; SaveAsync logs failures instead of throwing, so the
        // in-memory change and Changed survive a failed write.
        if (index >= 0) { _profiles[index] = next; } else { _profiles.Add(next); }
        await SaveAsync(cancellationToken).ConfigureAwait(false);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task RemoveAsync(string id, CancellationToken cancellationToken = default)
    {
        // Nothing is saved and Changed is not raised when no id matched.
        if (_profiles.RemoveAll(profile => string.Equals(profile.Id, id, StringComparison.OrdinalIgnoreCase)) == 0) { return; }
        await SaveAsync(cancellationToken).ConfigureAwait(false);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (_startupLoadQueued) { return; }
        _startupLoadQueued = true;
        try
        {
            if (!File.Exists(_path)) { return; }
            var json = await File.ReadAllTextAsync(_path, cancellationToken).ConfigureAwait(false);
            var loaded = JsonSerializer.Deserialize<List<PersonaPreset>>(json, JsonOptions);
            if (loaded is null) { return; }
            // Cleared only after deserializing succeeds, so an unreadable file leaves the current
            // list intact.
            _profiles.Clear();
            foreach (var profile in loaded)
            {
                // Entries reusing a built-in id are dropped.
                if (BuiltInPresets.BuiltInProfiles.Any(builtIn => string.Equals(builtIn.Id, profile.Id, StringComparison.OrdinalIgnoreCase))) { continue; }
                var normalized = profile.Normalize();
                normalized.IsBuiltIn = false;
                _profiles.Add(normalized);
            }
        }
        catch (Exception exception) { _logger.LogWarning(exception, "Failed to load custom AI profiles."); }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var json = JsonSerializer.Serialize(_profiles, JsonOptions);
            var temporaryPath = _path + ".tmp";
            await File.WriteAllTextAsync(temporaryPath, json, cancellationToken).ConfigureAwait(false);
            // Writing to a temporary file first means the real file is replaced only after the
            // whole text is written.
            File.Move(temporaryPath, _path, true);
        }
        catch (Exception exception) { _logger.LogError(exception, "Failed to save custom AI profiles."); }
    }
}
