// Stand-in for the Vosk speech recognition library (Model, VoskRecognizer), which has no NuGet package here.
// Model checks its folder the way Vosk does; VoskRecognizer collects the PCM it is given and decodes it
// with PocketSphinx when FinalResult is asked for.
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Vosk;

public class Model : IDisposable
{
    public Model(string modelPath)
    {
        if (!Directory.Exists(modelPath)
            || !File.Exists(Path.Combine(modelPath, "am", "final.mdl"))
            || !File.Exists(Path.Combine(modelPath, "conf", "mfcc.conf"))
            || !Directory.Exists(Path.Combine(modelPath, "graph")))
            throw new InvalidOperationException("Failed to create a model");
        ModelPath = modelPath;
    }

    internal string ModelPath { get; }

    internal bool IsDisposed { get; private set; }

    public void Dispose() => IsDisposed = true;
}

public class VoskRecognizer : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly Model _model;
    private readonly int _sampleRate;
    private MemoryStream _pcm = new();
    private int _maxAlternatives;
    private bool _words;
    private bool _partialWords;
    private volatile bool _disposed;

    public VoskRecognizer(Model model, float sampleRate)
    {
        ArgumentNullException.ThrowIfNull(model);
        ObjectDisposedException.ThrowIf(model.IsDisposed, model);
        _model = model;
        _sampleRate = (int)sampleRate;
    }

    public void SetMaxAlternatives(int maxAlternatives) => _maxAlternatives = maxAlternatives;

    public void SetWords(bool words) => _words = words;

    public void SetPartialWords(bool partialWords) => _partialWords = partialWords;

    /// <summary>Appends 16-bit mono little-endian PCM; returns false because no utterance ends before FinalResult.</summary>
    public bool AcceptWaveform(byte[] data, int offset, int count)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _pcm.Write(data, offset, count);
        return false;
    }

    /// <summary>Decodes everything accepted so far, returns it as <c>{"text" : "..."}</c> and starts a new buffer.</summary>
    public string FinalResult()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var pcm = _pcm.ToArray();
        _pcm = new MemoryStream();
        var text = pcm.Length == 0 ? "" : PocketSphinx.Recognize(pcm, _sampleRate);
        return "{\"text\" : " + JsonSerializer.Serialize(text, JsonOptions) + "}";
    }

    public void Dispose() => _disposed = true;
}
