using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Vosk;

/// <summary>
/// Offline speech recognition via Vosk (Kaldi). Loads models on demand and caches one <see cref="Model"/> per model id.
/// Each decode creates its own lightweight <see cref="VoskRecognizer"/> and disposes it — recognizers can't be reused
/// across utterances without a reset.
/// </summary>
public sealed partial class VoskTranscriber : ISpeechEngine, IDisposable
{
    private readonly ISettingsStore _settings;
    private readonly IModelDownloader _modelDownloader;
    private readonly ILogger<VoskTranscriber> _logger;
    private readonly SemaphoreSlim _modelGate = new(1, 1);
    private readonly ConcurrentDictionary<VoskRecognizer, byte> _activeRecognizers = new();
    private Model? _cachedModel;
    private string? _cachedModelId;
    private bool _disposed;
    private bool _deinitNoticeShown;

    public VoskTranscriber(ISettingsStore settings, IModelDownloader modelDownloader, ILogger<VoskTranscriber> logger)
    {
        _settings = settings;
        _modelDownloader = modelDownloader;
        _logger = logger;
    }

    public async Task<TranscriptionResult> TranscribeAsync(Utterance capture, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(capture);
        // An empty capture is reported as no speech, not a failure, and never loads the model.
        if (capture.PcmBytes.Length == 0) return TranscriptionResult.NoSpeech();
        if (_disposed) return TranscriptionResult.Fail("Speech recognition is shutting down.");

        var sw = Stopwatch.StartNew();
        try
        {
            var model = await EnsureModelAsync(cancellationToken).ConfigureAwait(false);
            if (model is null)
            {
                // The load result doesn't carry a reason, so the readiness check is asked again to
                // get a user-facing message.
                IsModelReady(out var reason);
                return TranscriptionResult.Fail(reason ?? "The selected speech model isn't ready to use.");
            }

            return await Task.Run(() =>
            {
                using var rec = new VoskRecognizer(model, capture.SampleRate);
                // Tracked so a model switch or Dispose can tear down recognizers still decoding.
                _activeRecognizers.TryAdd(rec, 0);
                rec.SetMaxAlternatives(0);
                rec.SetWords(false);
                rec.SetPartialWords(false);

                // Feeds at most 16000 bytes per call so cancellation is checked between slices;
                // for 40000 bytes that is 16000, 16000 and 8000. A capture shorter than one slice
                // goes in a single call.
                int chunk = (int)Math.Min(capture.Length, 16000);
                for (int offset = 0; offset < capture.Length; offset += chunk)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int count = (int)Math.Min(chunk, capture.Length - offset);
                    rec.AcceptWaveform(capture.PcmBytes, offset, count);
                }
                var text = System.Text.Json.Nodes.JsonNode.Parse(rec.FinalResult())?["text"]?.GetValue<string>() ?? "";
                _activeRecognizers.TryRemove(rec, out _);
                sw.Stop();
                return TranscriptionResult.Success(text, sw.Elapsed);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return TranscriptionResult.Fail("Cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Vosk recognition failed.");
            return TranscriptionResult.Fail("Recognition failed: " + ex.Message);
        }
    }

    /// <summary>Tiny silence-only utterance used by the connection probe.</summary>
    public async Task<TranscriptionResult> CheckAsync(CancellationToken cancellationToken)
    {
        if (!IsModelReady(out var reason)) return TranscriptionResult.Fail(reason ?? "");
        // 16000 bytes at 16-bit mono 16 kHz is 8000 samples, which matches the 0.5 s passed below.
        byte[] pcm = new byte[16000]; // 0.5s of silence at 16kHz/16-bit
        var capture = new Utterance(pcm, 16_000, null, null, 0.5);
        var result = await TranscribeAsync(capture, cancellationToken).ConfigureAwait(false);
        // The probe only cares that decoding ran, so any text recognised from silence is dropped.
        return result.IsSuccess ? result with { Text = "" } : result;
    }

    /// <summary>Loads (or returns the cached) model for the configured Vosk model id. Returns null if the selected model isn't installed.</summary>
    private async Task<Model?> EnsureModelAsync(CancellationToken cancellationToken)
    {
        var modelInfo = ModelCatalog.Find(_settings.Current.Transcription.VoskModelId);
        var modelId = modelInfo.Id;
        var modelDir = _modelDownloader.GetPathForModel(modelId);
        // A model that isn't on disk yields null instead of throwing, so the caller can report it
        // as not ready.
        if (modelDir is null) return null;

        // Fast path without the gate; it is checked again under the gate because another caller
        // may have loaded or swapped the model meanwhile.
        if (_cachedModel is not null && string.Equals(_cachedModelId, modelId, StringComparison.Ordinal)) return _cachedModel;

        await _modelGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_cachedModel is not null && string.Equals(_cachedModelId, modelId, StringComparison.Ordinal)) return _cachedModel;

            // The recognizers built on the old model go first, then the model itself, before the
            // new one loads, so two models are never held at once.
            DisposeActiveRecognizers();
            ReleaseCachedModel();
            PruneDisposedRecognizers();

            // Loading reads the whole model directory, so it runs off the calling thread.
            _cachedModel = await Task.Run(() => new Model(modelDir), cancellationToken).ConfigureAwait(false);
            _cachedModelId = modelId;
            _logger.LogInformation("Loaded Vosk model '{ModelId}' from {Dir}", modelId, modelDir);
            return _cachedModel;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to load Vosk model '{ModelId}'.", modelId);
            // Every load failure reaches callers as this exception with the user-facing name of the
            // model; cancellation while loading propagates as it is.
            throw new InvalidOperationException("Couldn't load the Vosk model '" + modelInfo.DisplayName + "'. The directory must contain the model files " +
                                                "(an 'am' subdirectory with mfcc.conf plus conf, graph, and ivector directories). Re-bundle the model or pick another in ⚙ Transcription → Model.", ex);
        }
        finally
        {
            _modelGate.Release();
        }
    }

    public void Dispose()
    {
        // Guarded so a second Dispose doesn't dispose the semaphore twice.
        if (_disposed) return;
        _disposed = true;
        DisposeActiveRecognizers();
        ReleaseCachedModel();
        _modelGate.Dispose();
    }
}
