// The licence: the manager's interface, its status and activation result, the licence server settings,
// and the rest of LicenseManager's partial (validation against the server, the IConversationClient members).
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

/// <summary>The licence manager as the pages see it: status, activation, revalidation and reset.</summary>
public interface IConversationClient
{
    event EventHandler? Updated;

    LicenseStatusHolder GetLicenseStatus();

    Task InitializeAsync(CancellationToken cancellationToken);

    /// <summary>Revalidates the stored key when the last validation is older than the offline cache TTL.</summary>
    Task RefreshAsync(CancellationToken cancellationToken);

    /// <summary>Stores the entered key and activates it with the licence server.</summary>
    Task<ConnectionKey> ParseAsync(string key, CancellationToken cancellationToken);

    /// <summary>Revalidates the stored key now and reports the resulting status.</summary>
    Task<ConnectionKey> GetStatusAsync(CancellationToken cancellationToken);

    Task ResetAsync(CancellationToken cancellationToken);
}

public enum AccessLevel
{
    Free,
    Pro
}

public enum ResultSource
{
    None,
    Cached,
    Server
}

/// <summary>
/// Licence status: tier, expiry and message as the licence server reported them, where they came from, and
/// whether a refresh is running. Licensed only for a paid tier that has not expired.
/// </summary>
public sealed record LicenseStatusHolder(AccessLevel Tier, DateTimeOffset? ExpiresAt, string? Message, ResultSource Source)
{
    private static readonly JsonSerializerOptions PayloadOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public bool IsRefreshing { get; init; }

    public bool IsLicensed => Tier != AccessLevel.Free && (ExpiresAt is null || ExpiresAt > DateTimeOffset.UtcNow);

    public ResultSource GetSource() => Source;

    /// <summary>The status a licence server payload (JSON with tier, expiresAt, message) describes; unlicensed for null.</summary>
    public static LicenseStatusHolder FromCachedPayload(string? payload) => payload is null
        ? new LicenseStatusHolder(AccessLevel.Free, null, "No licence is active.", ResultSource.None)
        : JsonSerializer.Deserialize<LicenseStatusHolder>(payload, PayloadOptions)! with { Source = ResultSource.Cached };
}

/// <summary>Result of an activation or status check.</summary>
public sealed record ConnectionKey(bool Valid, string Message, LicenseStatusHolder Status)
{
    public string GetMessage() => Message;

    public bool IsValid() => Valid;
}

/// <summary>Request body sent to the licence server.</summary>
public sealed class LicenseConfig
{
    public string? LicenseKey { get; set; }
}

/// <summary>Licence server settings: its URL from configuration and how long a validation is trusted.</summary>
public sealed class ExportContext(string? licenseServerUrl)
{
    public bool IsConfigured => !string.IsNullOrWhiteSpace(licenseServerUrl);

    public TimeSpan GetOfflineCacheTtl() => TimeSpan.FromDays(7);
}

public static class TimeoutDefaults
{
    /// <summary>Period of the background licence refresh.</summary>
    public static readonly TimeSpan DefaultExpiry = TimeSpan.FromHours(6);

    /// <summary>Due when the key was never validated or its last validation is at least <paramref name="ttl"/> old.</summary>
    public static bool IsRevalidationDue(DateTimeOffset? lastValidatedAt, TimeSpan ttl, DateTimeOffset now) =>
        lastValidatedAt is null || now - lastValidatedAt.Value >= ttl;
}

public sealed partial class LicenseManager
{
    public event EventHandler? Updated
    {
        add => stateChanged += value;
        remove => stateChanged -= value;
    }

    public string? StatusMessage
    {
        get => statusMessage;
        private set => statusMessage = value;
    }

    public LicenseStatusHolder GetLicenseStatus() =>
        licenseStatus with { IsRefreshing = isRefreshing, Message = string.IsNullOrEmpty(statusMessage) ? licenseStatus.Message : statusMessage };

    public Task RefreshAsync(CancellationToken cancellationToken) => SetEnabledAsync(forceRefresh: false, cancellationToken);

    public Task<ConnectionKey> ParseAsync(string key, CancellationToken cancellationToken)
    {
        if (!exportContext.IsConfigured)
        {
            return Task.FromResult(CreateFailure("No licence server is configured."));
        }

        state.LicenseKey = key;
        return RequestActivationAsync(cancellationToken);
    }

    public async Task<ConnectionKey> GetStatusAsync(CancellationToken cancellationToken)
    {
        await SetEnabledAsync(forceRefresh: true, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(state.LicenseKey))
        {
            return CreateFailure("No licence key is stored.");
        }

        return new ConnectionKey(licenseStatus.IsLicensed, StatusMessage ?? licenseStatus.Message ?? string.Empty, licenseStatus);
    }

    /// <summary>
    /// Posts the stored key to the licence server, as RequestActivationAsync does. A success replaces the status
    /// with the server's; a refusal makes it unlicensed; a network failure keeps the cached status.
    /// </summary>
    private async Task<bool> ValidateLicenseAsync(CancellationToken cancellationToken)
    {
        try
        {
            HttpClient httpClient = httpClientFactory.CreateClient(ResourceStrings.Get(1651197588));
            using HttpResponseMessage response = await httpClient.PostAsJsonAsync(
                ResourceStrings.Get(1651208546), new LicenseConfig { LicenseKey = state.LicenseKey }, StateSerializerOptions, cancellationToken).ConfigureAwait(false);
            string payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("Licence validation refused with status {Status}.", (int)response.StatusCode);
                state.LastMessage = "The licence server refused the key.";
                state.ValidatedPayload = null;
                state.Tier = AccessLevel.Free;
                state.ExpiresAt = null;
                licenseStatus = new LicenseStatusHolder(AccessLevel.Free, null, state.LastMessage, ResultSource.Server);
                return false;
            }

            licenseStatus = LicenseStatusHolder.FromCachedPayload(payload) with { Source = ResultSource.Server };
            state.ValidatedPayload = payload;
            state.Tier = licenseStatus.Tier;
            state.ExpiresAt = licenseStatus.ExpiresAt;
            state.LastMessage = licenseStatus.Message;
            state.LastValidatedAt = DateTimeOffset.UtcNow;
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
        {
            logger.LogWarning(ex, "Licence validation could not reach the server.");
            state.LastMessage = "The licence server could not be reached.";
            return false;
        }
    }

    private ConnectionKey CreateFailure(string message) => new(false, message, licenseStatus);

    private void SetRefreshing(bool refreshing) => isRefreshing = refreshing;

    private void NotifyStateChanged() => stateChanged?.Invoke(this, EventArgs.Empty);

    private void NotifyStateChanged(object? _) => NotifyStateChanged();

    /// <summary>Restores the status from the payload of the last validation loaded with the state.</summary>
    private void OnInitialized() => licenseStatus = LicenseStatusHolder.FromCachedPayload(state.ValidatedPayload);
}
