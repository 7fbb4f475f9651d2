/*
 * Turns recorded PCM audio into recognized text by uploading it as a WAV file in a multipart POST
 * to a configured transcription endpoint. TranscribeAsync reads the current transcription settings
 * and API key on every call, builds the form, sends it through the named "ai-provider" HTTP
 * client, and maps HTTP errors, timeouts and exceptions into failure results instead of throwing.
 * CheckAsync drives the same path with a synthetic tone, so it exercises the real settings, key
 * and network route.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

/// <summary>
///     Sends recorded audio to the configured cloud transcription endpoint.
/// </summary>
/// <param name="settings">Source of the active transcription configuration.</param>
/// <param name="keys">Provides the API key for the transcription provider.</param>
/// <param name="httpClientFactory">Factory supplying named HTTP clients.</param>
/// <param name="logger">Logger used to record transcription diagnostics.</param>
public sealed partial class CloudTranscriber(
    ISettingsStore settings,
    IKeyStore keys,
    IHttpClientFactory httpClientFactory,
    ILogger<CloudTranscriber> logger) : ISpeechEngine
{
    private readonly ISettingsStore settings = settings;
    private readonly IKeyStore keys = keys;
    private readonly IHttpClientFactory httpClientFactory = httpClientFactory;
    private readonly ILogger<CloudTranscriber> logger = logger;

    /// <summary>Transcribes a short generated 440 Hz tone to check the configured endpoint.</summary>
    public async Task<TranscriptionResult> CheckAsync(CancellationToken cancellationToken)
    {
        // 16000 bytes hold 8000 16-bit samples, which is half a second at the 16000 Hz rate the
        // loop assumes.
        var pcm = new byte[16000];
        for (var i = 0; i < pcm.Length / 2; i++)
        {
            // Sine of amplitude 8000 out of the 32767 maximum; for example, i = 10 gives
            // sin(0.5498…) × 8000 ≈ 4184.
            var sample = (short)(Math.Sin(2 * Math.PI * 440 * i / 16000d) * 8000d);
            // Samples are written little-endian, low byte first, then high byte.
            pcm[i * 2] = (byte)sample;
            pcm[i * 2 + 1] = (byte)(sample >> 8);
        }

        var result = await TranscribeAsync(
            new Utterance(pcm, 16000, settings.GetConfig().Transcription.Language, null, 0.5),
            cancellationToken).ConfigureAwait(false);

        // A successful check replaces whatever the tone was heard as with a fixed message, because
        // a tone has no meaningful text; failures pass through unchanged.
        return !result.IsSuccess
            ? result
            : result with { Text = "Connection test succeeded." };
    }

    /// <summary>Uploads the audio as WAV and returns the recognized text.</summary>
    public async Task<TranscriptionResult> TranscribeAsync(Utterance request, CancellationToken cancellationToken)
    {
        // A null request throws, while empty audio below returns an empty result without touching
        // settings, keys or the network.
        ArgumentNullException.ThrowIfNull(request);

        if (request.Pcm.Length == 0)
        {
            return TranscriptionResult.Empty();
        }

        var cfg = settings.GetConfig().Transcription;
        // The key is fetched even when the provider may not need it.
        var apiKey = await keys.GetApiKeyAsync("transcription-api-key", cancellationToken).ConfigureAwait(false);
        // Only the Groq provider demands a key, and not when the base URL is loopback; other
        // providers continue without Authorization.
        if (cfg.Provider == TranscriptionProvider.Groq && string.IsNullOrWhiteSpace(apiKey) && !IsLoopbackBaseUrl(cfg.BaseUrl))
        {
            return TranscriptionResult.Failure("Transcription API key not configured for the selected provider.");
        }

        var target = BuildUrl(cfg.BaseUrl, "/audio/transcriptions");
        var wavPayload = AudioEncoder.BuildWavRequest(request.Pcm, request.SampleRate, 1, 16);

        // Timing spans building the form, sending and reading the body; results from the catch
        // blocks carry no timing.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            using var content = new MultipartFormDataContent();
            var audioContent = new ByteArrayContent(wavPayload);
            audioContent.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            content.Add(audioContent, "file", "audio.wav");

            content.Add(new StringContent(cfg.Model), "model");
            content.Add(new StringContent("json"), "response_format");

            // Temperature is sent only when positive, formatted to two decimals, so 0.2 becomes
            // "0.20".
            if (cfg.Temperature > 0)
            {
                content.Add(new StringContent(cfg.Temperature.ToString("0.00")), "temperature");
            }

            // A non-blank language on the request wins over the configured one; if both are blank
            // the field is left out.
            var language = string.IsNullOrWhiteSpace(request.Language) ? cfg.Language : request.Language;
            if (!string.IsNullOrWhiteSpace(language))
            {
                content.Add(new StringContent(language), "language");
            }

            // The vocabulary hint follows the same request-over-config rule.
            var hint = string.IsNullOrWhiteSpace(request.VocabularyHint) ? cfg.VocabularyHint : request.VocabularyHint;
            if (!string.IsNullOrWhiteSpace(hint))
            {
                content.Add(new StringContent(hint), "vocabulary_hint");
            }

            var client = httpClientFactory.CreateClient("ai-provider");
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, target)
            {
                Content = content
            };

            // The key is trimmed before it goes into the Bearer header.
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
            }

            using var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            stopwatch.Stop();

            // The status code and body are turned into one message that is both logged and
            // returned with empty text.
            if (!response.IsSuccessStatusCode)
            {
                var message = BuildHttpError(response.StatusCode, body);
                logger.LogWarning("Transcription request failed: {Message}", message);
                return new TranscriptionResult(false, string.Empty, message, 0, (int)stopwatch.ElapsedMilliseconds);
            }

            var text = ExtractTranscriptText(body);
            return new TranscriptionResult(true, text, null, 0, (int)stopwatch.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller didn't request, such as an HttpClient timeout, becomes a
            // timeout failure; a caller-requested one escapes every catch and propagates.
            return TranscriptionResult.Failure("Transcription request timed out.");
        }
        catch (HttpRequestException ex)
        {
            return TranscriptionResult.Failure($"Network error: {ex.Message}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other exception is logged with its stack trace and reported as a failure result
            // rather than thrown.
            logger.LogError(ex, "Unexpected transcription failure");
            return TranscriptionResult.Failure($"Transcription failed: {ex.Message}");
        }
    }
}
