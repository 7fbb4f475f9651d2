/*
 * Wraps NAudio WASAPI capture behind IAudioCaptureService. It keeps one DeviceCapture per device
 * in a list guarded by a lock, and raises events for captured utterances and for listening-state
 * changes. Disposal runs once and then awaits CloseAsync.
 */
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;

public sealed partial class AudioCaptureService : IAudioCaptureService, IAsyncDisposable
{
  private static readonly Guid FloatAudioSampleSubtype =
      new(0x00000003, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);

  private readonly ISettingsStore _settingsService;
  private readonly ILogger<AudioCaptureService> _logger;
  private readonly object _capturesLock = new();
  private readonly List<DeviceCapture> _captures = new();
  /// <summary>
  /// Volatile, so a thread that reads the flag without taking _capturesLock still sees the latest
  /// value.
  /// </summary>
  private volatile bool _isListening;
  private bool _isDisposed;
  private string? _lastError;

  public event EventHandler<UtteranceEventArgs>? UtteranceCaptured;
  public event EventHandler<string>? ListeningStateChanged;

  public AudioCaptureService(
      ISettingsStore settingsService,
      ILogger<AudioCaptureService> logger)
  {
    _settingsService = settingsService;
    _logger = logger;
  }

  public async ValueTask DisposeAsync()
  {
    if (_isDisposed)
      return;
    // The flag is set before the await, so a repeated call returns at once instead of closing
    // again.
    _isDisposed = true;
    await CloseAsync().ConfigureAwait(false);
  }

  private sealed partial class DeviceCapture : IDisposable
  {
    private readonly AudioSource _source;
    private readonly MMDevice _device;
    private readonly string _deviceId;
    private readonly WasapiCapture _capture;
    private readonly AudioSink _sink;
    private readonly ScaleSettings _scale;
    private readonly int _sampleRate;
    private readonly bool _isLoopback;
    private readonly LevelMeter _levelMeter;
    private readonly double _gain;

    /// <summary>
    /// These levels are volatile so another thread can read the latest values without a lock.
    /// </summary>
    public volatile float peakLevel;
    public volatile float averageLevel;

    /// <summary>
    /// Starts with room for 8,192 samples so that early appends do not regrow the list.
    /// </summary>
    private readonly List<float> _samples = new(8_192);

    public volatile bool isRecording = true;

    public void Dispose()
    {
      // Each release has its own try, so an exception from the capture does not stop the sink from
      // being disposed.
      try
      {
        Capture.Dispose();
      }
      catch (Exception)
      {
      }

      try
      {
        Sink.Dispose();
      }
      catch (Exception)
      {
      }
    }
  }
}
