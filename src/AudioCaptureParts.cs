using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

public sealed partial class AudioCaptureService
{
  private string _sessionId = string.Empty;

  public bool IsListening => _isListening;

  public string? LastError => _lastError;

  /// <summary>The listening session's short id while listening; otherwise a short reason why it isn't.</summary>
  public string SessionId => _isListening ? _sessionId : !IsReady() ? "No microphone found" : _lastError ?? "Not listening";

  public bool IsReady() => GetTracks(AudioSource.Microphone).Any();

  public IEnumerable<AudioTrack> GetTracks(AudioSource source)
  {
    using var enumerator = new MMDeviceEnumerator();
    return enumerator.EnumerateAudioEndPoints(source == AudioSource.Microphone ? DataFlow.Capture : DataFlow.Render, DeviceState.Active)
        .Select(device => new AudioTrack(device.ID, device.FriendlyName, source))
        .ToList();
  }

  /// <summary>The microphone chosen in the settings, or the first one when that isn't present.</summary>
  public AudioTrack? GetCurrentTrack()
  {
    var tracks = GetTracks(AudioSource.Microphone).ToList();
    return tracks.FirstOrDefault(track => track.Id == _settingsService.Current.Audio.MicrophoneId) ?? tracks.FirstOrDefault();
  }

  public LevelMeter? GetLevel(AudioSource source)
  {
    lock (_capturesLock)
      return _captures.FirstOrDefault(capture => capture.Source == source)?.Level;
  }

  /// <summary>Starts capturing each source the settings enable that has a device.</summary>
  public async Task StartAsync(CancellationToken cancellationToken = default)
  {
    await _settingsService.LoadAsync(cancellationToken).ConfigureAwait(false);
    var settings = _settingsService.Current;
    lock (_capturesLock)
    {
      if (_isListening)
        return;
      _lastError = null;
      using var enumerator = new MMDeviceEnumerator();
      var tracks = new[]
      {
        settings.Audio.CaptureMicrophone ? GetCurrentTrack() : null,
        settings.Audio.CaptureSystem ? GetTracks(AudioSource.System).FirstOrDefault() : null
      };
      foreach (var track in tracks.OfType<AudioTrack>())
      {
        try
        {
          var capture = new DeviceCapture(this, track.Source, enumerator.GetDevice(track.Id), settings);
          capture.Capture.StartRecording();
          _captures.Add(capture);
        }
        catch (Exception ex)
        {
          _lastError = "Couldn't capture " + track.Name + ": " + ex.Message;
          _logger.LogWarning(ex, "Couldn't start capturing {Device}", track.Id);
        }
      }

      _isListening = _captures.Count > 0;
      _sessionId = Guid.NewGuid().ToString("N")[..8];
    }

    ListeningStateChanged?.Invoke(this, SessionId);
  }

  public async Task StopAsync()
  {
    await CloseAsync().ConfigureAwait(false);
    ListeningStateChanged?.Invoke(this, SessionId);
  }

  /// <summary>Stops and disposes every capture; disposing waits until each capture thread has ended.</summary>
  private async Task CloseAsync()
  {
    DeviceCapture[] captures;
    lock (_capturesLock)
    {
      captures = _captures.ToArray();
      _captures.Clear();
      _isListening = false;
    }

    await Task.Run(() =>
    {
      foreach (var capture in captures)
        capture.Dispose();
    }).ConfigureAwait(false);
  }

  /// <summary>
  ///     One device's capture: each buffer (a frame, about 100 ms) becomes mono float with the gain applied,
  ///     updates the level meter, and goes through the speech detection of <see cref="SpeechThresholds"/>; each
  ///     utterance is raised as <see cref="UtteranceCaptured"/> in 16 kHz 16-bit mono PCM.
  /// </summary>
  private sealed partial class DeviceCapture
  {
    private readonly AudioCaptureService _owner;
    private readonly TranscriptionSettings _transcription;
    private readonly SpeechThresholds _thresholds = SpeechThresholds.Default();
    private int _speechRun;
    private int _silentRun;

    /// <summary>Frames in the current utterance; 0 while none has started.</summary>
    private int _frames;

    public DeviceCapture(AudioCaptureService owner, AudioSource source, MMDevice device, AppSettings settings)
    {
      _owner = owner;
      _source = source;
      _device = device;
      _deviceId = device.ID;
      _isLoopback = source == AudioSource.System;
      _capture = _isLoopback ? new WasapiLoopbackCapture(device) : new WasapiCapture(device);
      _scale = ScaleSettings.From(_capture.WaveFormat, FloatAudioSampleSubtype);
      _sampleRate = _capture.WaveFormat.SampleRate;
      _sink = new AudioSink(_sampleRate);
      _gain = !_isLoopback && settings.Audio.MuteMicrophone ? 0d : settings.Audio.Volume;
      _levelMeter = new LevelMeter(_device.FriendlyName, _gain);
      _transcription = settings.Transcription;
      _capture.DataAvailable += OnDataAvailable;
      _capture.RecordingStopped += OnRecordingStopped;
    }

    public WasapiCapture Capture => _capture;

    public AudioSink Sink => _sink;

    public AudioSource Source => _source;

    public LevelMeter Level => _levelMeter;

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
      if (!isRecording)
        return;
      _scale.ToMono(e.Buffer, e.BytesRecorded, _gain, _samples);
      var peak = 0f;
      var sum = 0d;
      foreach (var sample in _samples)
      {
        peak = Math.Max(peak, Math.Abs(sample));
        sum += sample * sample;
      }

      peakLevel = peak;
      averageLevel = _samples.Count == 0 ? 0f : (float)Math.Sqrt(sum / _samples.Count);
      _levelMeter.Report(peakLevel, averageLevel);

      var speech = peak * 32768f > _thresholds.SilenceThreshold();
      _speechRun = speech ? _speechRun + 1 : 0;
      _silentRun = speech ? 0 : _silentRun + 1;
      if (_frames == 0 && !speech)
      {
        // A run of speech too short to start an utterance is dropped at the first silent frame.
        _sink.Clear();
        return;
      }

      _sink.Append(_samples);
      if (_frames == 0)
      {
        _frames = _speechRun >= _thresholds.MinSpeechRun() ? _speechRun : 0;
        return;
      }

      _frames++;
      if (_silentRun < _thresholds.SilenceChunks() && _frames < _thresholds.MaxChunkFrames())
        return;

      // The trailing silence doesn't count towards the minimum length.
      var spoken = _frames - _silentRun;
      var pcm = _sink.Take();
      _frames = _speechRun = _silentRun = 0;
      if (spoken >= _thresholds.MinUtteranceFrames())
      {
        var chunk = new Utterance(pcm, 16_000, _transcription.Language, _transcription.VocabularyHint, pcm.Length / 32_000d);
        _owner.UtteranceCaptured?.Invoke(_owner, new UtteranceEventArgs(_source, chunk));
      }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
      isRecording = false;
      _levelMeter.Stop(e.Exception?.Message ?? "Stopped");
      if (e.Exception is null)
        return;
      _owner._lastError = "Capture of " + _device.FriendlyName + " stopped: " + e.Exception.Message;
      _owner._logger.LogWarning(e.Exception, "Capture of {Device} stopped", _deviceId);
    }
  }
}

/// <summary>The live level report of one captured source, as the live page and the meters show it.</summary>
public sealed class LevelMeter(string deviceName, double gain)
{
  private volatile string _state = "Starting";
  private volatile bool _capturing;
  private volatile float _level;
  private volatile float _peak;

  public string GetDeviceName() => deviceName;

  public bool IsCapturing() => _capturing;

  public string GetStateText() => _state;

  public bool IsClipping() => _peak >= 0.99f;

  /// <summary>The RMS level of the last frame, 0 to 1.</summary>
  public double GetLevel() => _level;

  public double GetPeak() => _peak;

  public double GetGain() => gain;

  internal void Report(float peak, float level)
  {
    _peak = peak;
    _level = level;
    _capturing = true;
    _state = "Capturing";
  }

  internal void Stop(string state)
  {
    _capturing = false;
    _state = state;
    _peak = _level = 0f;
  }
}

/// <summary>How a capture's buffers are read: channels, bytes per sample, and whether the samples are IEEE float.</summary>
internal sealed record ScaleSettings(int Channels, int BytesPerSample, bool IsFloat)
{
  public static ScaleSettings From(WaveFormat format, Guid floatSubtype) =>
      new(format.Channels, format.BitsPerSample / 8,
          format.Encoding == WaveFormatEncoding.IeeeFloat || format is WaveFormatExtensible extensible && extensible.SubFormat == floatSubtype);

  /// <summary>Fills <paramref name="mono"/> with the buffer's frames averaged over the channels, times the gain.</summary>
  public void ToMono(byte[] buffer, int count, double gain, List<float> mono)
  {
    mono.Clear();
    var frameBytes = Channels * BytesPerSample;
    for (var offset = 0; offset + frameBytes <= count; offset += frameBytes)
    {
      var sum = 0d;
      for (var channel = 0; channel < Channels; channel++)
      {
        var at = offset + channel * BytesPerSample;
        sum += IsFloat ? BitConverter.ToSingle(buffer, at) : BitConverter.ToInt16(buffer, at) / 32768d;
      }

      mono.Add((float)(sum / Channels * gain));
    }
  }
}

/// <summary>Collects the current utterance as 16 kHz 16-bit mono PCM, resampling the device's rate linearly.</summary>
internal sealed class AudioSink(int sampleRate) : IDisposable
{
  private readonly MemoryStream _pcm = new();

  public void Append(List<float> samples)
  {
    var count = (int)((long)samples.Count * 16_000 / sampleRate);
    for (var i = 0; i < count; i++)
    {
      var x = (double)i * sampleRate / 16_000;
      var j = (int)x;
      var value = samples[j] + (samples[Math.Min(j + 1, samples.Count - 1)] - samples[j]) * (x - j);
      var sample = (short)Math.Clamp(value * 32767d, short.MinValue, short.MaxValue);
      _pcm.WriteByte((byte)sample);
      _pcm.WriteByte((byte)(sample >> 8));
    }
  }

  /// <summary>The collected PCM; the sink starts empty again.</summary>
  public byte[] Take()
  {
    var pcm = _pcm.ToArray();
    Clear();
    return pcm;
  }

  public void Clear() => _pcm.SetLength(0);

  public void Dispose() => _pcm.Dispose();
}
