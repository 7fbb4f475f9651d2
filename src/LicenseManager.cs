/*
 * Keeps one licence state record in memory and in a JSON file under the app data directory, and
 * checks the licence key against a remote service. InitializeAsync loads that file and a
 * credential from the key store once, then starts a background loop that keeps calling
 * SetEnabledAsync on a timer. SetEnabledAsync revalidates only when a key exists, a recheck is due
 * and the export context is configured, and it saves the state afterwards. ResetAsync clears the
 * licence while keeping free-usage counters. RequestActivationAsync posts the key and turns HTTP
 * failures into failure results.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;

public sealed partial class LicenseManager : IConversationClient, IDisposable
{
    private readonly IHttpClientFactory httpClientFactory;
    private readonly IKeyStore connectionProbe;
    private readonly ExportContext exportContext;
    private readonly Microsoft.Extensions.Logging.ILogger<LicenseManager> logger;
    private readonly string stateFilePath;
    private readonly SemaphoreSlim refreshGate = new(1, 1);
    /// <summary>
    /// Dispose cancels this source, which ends the background loop by cancelling the timer wait and
    /// the refresh in progress.
    /// </summary>
    private readonly CancellationTokenSource backgroundRefreshCts = new();
    private Task? backgroundRefreshTask;
    private bool initialized;
    private string? storedCredential;
    private bool isRefreshing;
    private string? statusMessage;
    private EventHandler? stateChanged;
    private LicenseState state = new();
    private LicenseStatusHolder licenseStatus = LicenseStatusHolder.FromCachedPayload(null);

    public LicenseManager(
        IHttpClientFactory httpClientFactory,
        IKeyStore connectionProbe,
        ExportContext exportContext,
        Microsoft.Extensions.Logging.ILogger<LicenseManager> logger)
    {
        this.httpClientFactory = httpClientFactory;
        this.connectionProbe = connectionProbe;
        this.exportContext = exportContext;
        this.logger = logger;
        // The path is fixed at construction, so every load and save uses the same file.
        stateFilePath = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, ResourceStrings.Get(1651210190));
    }

    /// <summary>
    /// The state file and the activation request body share these options. Enums are written as
    /// names, so renaming an AccessLevel member stops older files from loading. Null properties are
    /// still written.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions StateSerializerOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public void Dispose()
    {
        // Swallowing ObjectDisposedException means a second Dispose call does not throw.
        try { backgroundRefreshCts.Cancel(); }
        catch (System.ObjectDisposedException) { }
        backgroundRefreshCts.Dispose();
    }

    private async Task BackgroundRefreshLoopAsync()
    {
        // The do-while runs the first check at once and then one check per timer tick.
        using var timer = new PeriodicTimer(TimeoutDefaults.DefaultExpiry);

        try
        {
            do
            {
                try
                {
                    // forceRefresh is false, so a pass only contacts the service once
                    // IsRevalidationDue reports a recheck is due.
                    await SetEnabledAsync(forceRefresh: false, backgroundRefreshCts.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Failures, including a cancelled refresh, are logged here so the loop keeps
                    // going. Only the cancelled timer wait ends the loop.
                    logger.LogDebug(ex, "Background licence refresh failed.");
                }
            }
            while (await timer.WaitForNextTickAsync(backgroundRefreshCts.Token).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            // Shutdown requested via Dispose; exit normally.
        }
    }

    public async Task SetEnabledAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(state.LicenseKey))
        {
            NotifyStateChanged(null);
            return;
        }

        // Unless forced, a key last validated within the offline cache TTL is not rechecked.
        if (!forceRefresh && !TimeoutDefaults.IsRevalidationDue(state.LastValidatedAt, exportContext.GetOfflineCacheTtl(), DateTimeOffset.UtcNow))
        {
            NotifyStateChanged(null);
            return;
        }

        if (!exportContext.IsConfigured)
        {
            NotifyStateChanged(null);
            return;
        }

        // The refreshing flag is raised and announced before any network call, so listeners see
        // the refresh start.
        SetRefreshing(true);
        StatusMessage = null;
        NotifyStateChanged();

        try
        {
            if (!await ValidateLicenseAsync(cancellationToken).ConfigureAwait(false))
            {
                // After a failed validation, LastMessage is shown only when the result did not
                // come from the cache. A cached fallback leaves the message empty.
                StatusMessage = licenseStatus.GetSource() == ResultSource.Cached ? null : state.LastMessage;
            }

            // State is saved whether validation succeeded or not.
            await TryPersistStateAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Licence refresh failed unexpectedly.");
        }
        finally
        {
            // This runs on exceptions and cancellation too, so the refreshing flag is always
            // cleared.
            SetRefreshing(false);
            NotifyStateChanged(null);
        }
    }

    public async Task ResetAsync(CancellationToken cancellationToken)
    {
        // Only FreeDay and FreeSecondsUsed carry over, so a reset does not renew the free-usage
        // allowance. The key, tier, expiry and validation data are cleared, and SchemaVersion goes
        // back to 1.
        state = new LicenseState
        {
            FreeDay = state.FreeDay,
            FreeSecondsUsed = state.FreeSecondsUsed
        };

        try
        {
            // The first entry is the one InitializeAsync reads into storedCredential. If removal
            // fails, the error is logged and the reset still completes.
            await connectionProbe.RemoveAsync(ResourceStrings.Get(1651197883), cancellationToken).ConfigureAwait(false);
            await connectionProbe.RemoveAsync(ResourceStrings.Get(1651197770), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, ResourceStrings.Get(1651208401));
        }

        storedCredential = null;
        await TryPersistStateAsync(cancellationToken).ConfigureAwait(false);
        NotifyStateChanged(null);
    }

    private async Task TryPersistStateAsync(CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(stateFilePath)!);
            string json = System.Text.Json.JsonSerializer.Serialize(state, StateSerializerOptions);

            // Write-then-move so a crash in the middle of writing cannot leave the
            // cache file truncated.
            string tempPath = stateFilePath + ".tmp";
            // Cancellation can stop the temporary write. The exception is then logged below, and
            // the existing state file stays as it was.
            await File.WriteAllTextAsync(tempPath, json, cancellationToken).ConfigureAwait(false);
            // Save errors are logged and not rethrown, so callers carry on with the in-memory
            // state.
            File.Move(tempPath, stateFilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to persist licence state to disk.");
        }
    }

    private sealed class LicenseState
    {
        public int SchemaVersion { get; set; } = 1;
        public string? LicenseKey { get; set; }
        public string? LicenseId { get; set; }
        public string? ValidatedPayload { get; set; }
        public string? ValidatedToken { get; set; }
        public AccessLevel Tier { get; set; }
        public DateTimeOffset? ExpiresAt { get; set; }
        public DateTimeOffset? LastValidatedAt { get; set; }
        public string? LastMessage { get; set; }
        /// <summary>
        /// The local date is the default, so a file without this property gets today's date when
        /// loaded.
        /// </summary>
        public DateOnly FreeDay { get; set; } = DateOnly.FromDateTime(DateTime.Now);
        public double FreeSecondsUsed { get; set; }
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        if (initialized)
        {
            return;
        }

        // The flag is set before any await, so a call made while loading is still under way
        // returns at once. A failed load also counts as initialized.
        initialized = true;

        try
        {
            if (File.Exists(stateFilePath))
            {
                string json = await File.ReadAllTextAsync(stateFilePath, cancellationToken).ConfigureAwait(false);
                // The literal JSON null deserializes to null, and that also falls back to a fresh
                // state.
                state = System.Text.Json.JsonSerializer.Deserialize<LicenseState>(json, StateSerializerOptions) ?? new LicenseState();
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to load cached licence state from disk.");
            state = new LicenseState();
        }

        try
        {
            // If this read fails, storedCredential keeps its current value.
            storedCredential = await connectionProbe.ReadAsync(ResourceStrings.Get(1651197883), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, ResourceStrings.Get(1651208797));
        }

        NotifyStateChanged(null);
        if (!string.IsNullOrWhiteSpace(state.LicenseKey))
        {
            // The loop starts only when the loaded state has a key. It runs on the thread pool
            // without a caller token, so only Dispose stops it.
            _ = Task.Run(BackgroundRefreshLoopAsync, CancellationToken.None);
        }

        OnInitialized();
    }

    public async Task<ConnectionKey> RequestActivationAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(state.LicenseKey))
        {
            // With no key there is nothing to activate, so no request is sent.
            return CreateFailure(ResourceStrings.Get(1651208488));
        }

        SetRefreshing(true);
        NotifyStateChanged();

        try
        {
            HttpClient httpClient = httpClientFactory.CreateClient(ResourceStrings.Get(1651197588));
            var request = new LicenseConfig
            {
                LicenseKey = state.LicenseKey
            };

            using HttpResponseMessage response = await httpClient.PostAsJsonAsync(
                ResourceStrings.Get(1651208546), request, StateSerializerOptions, cancellationToken).ConfigureAwait(false);

            // The body is read before the status check so it can be logged and searched on
            // failure.
            string responseJson = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // A BadRequest whose body contains the marker text gets its own message. Every
                // other unsuccessful status gets the general one.
                string message = response.StatusCode == System.Net.HttpStatusCode.BadRequest && responseJson.Contains(ResourceStrings.Get(1651208543), StringComparison.OrdinalIgnoreCase)
                    ? ResourceStrings.Get(1651208694)
                    : ResourceStrings.Get(1651208523);
                logger.LogWarning(ResourceStrings.Get(1651208223), (int)response.StatusCode, responseJson);
                StatusMessage = message;
                return CreateFailure(message);
            }

            await InitializeAsync(cancellationToken).ConfigureAwait(false);
            return new ConnectionKey(true, ResourceStrings.Get(1651208297), licenseStatus);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
        {
            logger.LogWarning(ex, ResourceStrings.Get(1651208367));
            return CreateFailure(ResourceStrings.Get(1651209065));
        }
        finally
        {
            SetRefreshing(false);
            NotifyStateChanged();
        }
    }
}
