using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using NAudio.Wave;
using Vosk;

/// <summary>Picks the speech-to-text engine: offline Vosk when chosen or when speech must stay local, else the cloud.</summary>
public sealed class SpeechEngineSelector(ISettingsStore settings, VoskTranscriber vosk, CloudTranscriber cloud)
{
    public Task<ISpeechEngine> GetEngineAsync(CancellationToken cancellationToken)
    {
        var current = settings.Current;
        var local = current.Transcription.Provider == TranscriptionProvider.Vosk || current.Privacy.LocalOnly;
        return Task.FromResult<ISpeechEngine>(local ? vosk : cloud);
    }
}

public sealed partial class VoskTranscriber
{
    /// <summary>
    ///     True when the selected model is installed and its folder holds what <see cref="Model"/> checks for
    ///     (am/final.mdl, conf/mfcc.conf, graph); otherwise <paramref name="reason"/> says what is missing.
    /// </summary>
    public bool IsModelReady(out string? reason)
    {
        var model = ModelCatalog.Find(_settings.Current.Transcription.VoskModelId);
        var folder = _modelDownloader.GetPathForModel(model.Id);
        reason = folder is null
            ? "The speech model '" + model.DisplayName + "' isn't downloaded yet."
            : File.Exists(Path.Combine(folder, "am", "final.mdl")) && File.Exists(Path.Combine(folder, "conf", "mfcc.conf")) && Directory.Exists(Path.Combine(folder, "graph"))
                ? null
                : "The speech model '" + model.DisplayName + "' is incomplete; download it again.";
        return reason is null;
    }

    private void ReleaseCachedModel()
    {
        _cachedModel?.Dispose();
        _cachedModel = null;
        _cachedModelId = null;
    }

    private void DisposeActiveRecognizers()
    {
        foreach (var recognizer in _activeRecognizers.Keys)
            recognizer.Dispose();
    }

    /// <summary>Forgets the tracked recognizers; it runs right after <see cref="DisposeActiveRecognizers"/>, so all are disposed.</summary>
    private void PruneDisposedRecognizers() => _activeRecognizers.Clear();
}

public sealed partial class CloudTranscriber
{
    /// <summary>An empty base URL gives the relative path, so the "ai-provider" client's configured base address applies.</summary>
    private static string BuildUrl(string baseUrl, string path) =>
        string.IsNullOrWhiteSpace(baseUrl) ? path.TrimStart('/') : baseUrl.TrimEnd('/') + path;

    private static string BuildHttpError(HttpStatusCode status, string body) => DescribeHttpError("Transcription", status, body);

    /// <summary>The status, plus the message of an OpenAI-style <c>{"error":{"message":...}}</c> body when there is one.</summary>
    internal static string DescribeHttpError(string request, HttpStatusCode status, string body)
    {
        var message = ParseObject(body)?["error"] is JsonObject error ? error["message"]?.GetValue<string>() : null;
        return $"{request} failed with HTTP {(int)status} ({status})" + (string.IsNullOrWhiteSpace(message) ? "." : ": " + message);
    }

    /// <summary>The "text" of a JSON response, or the body itself when it isn't JSON.</summary>
    private static string ExtractTranscriptText(string body) =>
        ParseObject(body) is { } json ? json["text"]?.GetValue<string>().Trim() ?? string.Empty : body.Trim();

    private static bool IsLoopbackBaseUrl(string baseUrl) =>
        Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) && uri.IsLoopback;

    private static JsonObject? ParseObject(string body)
    {
        try
        {
            return JsonNode.Parse(body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static class AudioEncoder
    {
        /// <summary>A RIFF/WAVE file of the given PCM, written by NAudio's WaveFileWriter.</summary>
        public static byte[] BuildWavRequest(byte[] pcm, int sampleRate, int channels, int bits)
        {
            var stream = new MemoryStream(44 + pcm.Length);
            using (var writer = new WaveFileWriter(stream, new WaveFormat(sampleRate, bits, channels)))
                writer.Write(pcm, 0, pcm.Length);
            return stream.ToArray();
        }
    }
}

public sealed partial class AudioTranscriber
{
    private static string CreateCallId() => Guid.NewGuid().ToString("N")[..8];

    private static class HashFormatter
    {
        /// <summary>The audio format named by the file's first bytes, or null when it isn't one the chat model takes.</summary>
        public static string? Format(byte[] audio)
        {
            var head = audio.AsSpan(0, Math.Min(audio.Length, 12));
            if (head.Length >= 12 && head[..4].SequenceEqual("RIFF"u8) && head[8..12].SequenceEqual("WAVE"u8))
                return "wav";
            if (head.StartsWith("ID3"u8) || (head.Length >= 2 && head[0] == 0xFF && (head[1] & 0xE0) == 0xE0 && (head[1] & 0x06) != 0))
                return "mp3";
            if (head.StartsWith("OggS"u8))
                return "ogg";
            return head.StartsWith("fLaC"u8) ? "flac" : null;
        }
    }
}
