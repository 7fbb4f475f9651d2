// Types shared by several parts of the program: the services' interfaces and the records they pass.

public enum AudioSource
{
    Microphone,
    System
}

public enum SpeakerRole
{
    Microphone,
    SystemAudio,
    Typed
}

/// <summary>A capture device (track) of one source.</summary>
public sealed record AudioTrack(string Id, string Name, AudioSource Source);

/// <summary>One utterance of speech cut from a capture, handed from the capture service to the engine.</summary>
public sealed class UtteranceEventArgs(AudioSource source, Utterance utterance) : EventArgs
{
    public AudioSource Source { get; } = source;

    public Utterance Utterance { get; } = utterance;
}

/// <summary>
///     The audio capture service: devices per source, the current track, listening and levels. Each utterance
///     it cuts from the captured audio is raised as TranscriptReceived for the speech engine.
/// </summary>
public interface IAudioCaptureService
{
    event EventHandler<UtteranceEventArgs>? UtteranceCaptured;

    event EventHandler<string>? ListeningStateChanged;

    string SessionId { get; }

    /// <summary>Why the last enabled device that failed to start or stopped did so; null when none did.</summary>
    string? LastError { get; }

    bool IsListening { get; }

    bool IsReady();

    IEnumerable<AudioTrack> GetTracks(AudioSource source);

    AudioTrack? GetCurrentTrack();

    /// <summary>The live level report of a source, or null while it is not captured.</summary>
    LevelMeter? GetLevel(AudioSource source);

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync();
}

/// <summary>16-bit mono PCM with its rate, an optional language and vocabulary hint, and its length in seconds.</summary>
public sealed record Utterance(byte[] Pcm, int SampleRate, string? Language, string? VocabularyHint, double DurationSeconds)
{
    public byte[] PcmBytes => Pcm;

    public long Length => Pcm.LongLength;
}

/// <summary>A speech-to-text engine.</summary>
public interface ISpeechEngine
{
    Task<TranscriptionResult> TranscribeAsync(Utterance request, CancellationToken cancellationToken);

    Task<TranscriptionResult> CheckAsync(CancellationToken cancellationToken);
}

/// <summary>A speech-to-text result: success, the recognised text, the error, the audio length and the time taken.</summary>
public sealed record TranscriptionResult(bool IsSuccess, string Text, string? Error, int AudioMs, int ElapsedMs)
{
    public static TranscriptionResult Empty() => new(true, string.Empty, null, 0, 0);

    public static TranscriptionResult NoSpeech() => Empty();

    public static TranscriptionResult Fail(string error) => new(false, string.Empty, error, 0, 0);

    public static TranscriptionResult Failure(string error) => Fail(error);

    public static TranscriptionResult FromError(string error) => Fail(error);

    public static TranscriptionResult Success(string text, TimeSpan elapsed) => new(true, text, null, 0, (int)elapsed.TotalMilliseconds);
}

/// <summary>Audio sent inline to the chat model for transcription.</summary>
public interface ITranscriber
{
    Task<string> TranscribeAsync(byte[] audio, string label, CancellationToken cancellationToken = default);
}

public sealed record ChatMessage(string Role, string Content);

/// <summary>The result of the settings page's chat test.</summary>
public sealed record ChatResult(bool Success, string Message, int ElapsedMs);

/// <summary>The AI chat client (OpenAI-style chat completions through the "ai-provider" HTTP client).</summary>
public interface IChatClient
{
    Task<string> SendMessageAsync(string prompt, string label, string callId, CancellationToken cancellationToken = default);

    Task<string> SendMessagesAsync(IReadOnlyList<ChatMessage> messages, CancellationToken cancellationToken = default);

    Task<ChatResult> TestAsync(CancellationToken cancellationToken = default);
}

public enum DownloadPhase
{
    Downloading,
    Extracting,
    Complete
}

public sealed record DownloadProgress(DownloadPhase Phase, long BytesDone, long TotalBytes);

/// <summary>Vosk model downloads and where installed models live.</summary>
public interface IModelDownloader
{
    Task DownloadAsync(string archiveId, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken);

    Task DownloadAsync(string archiveId, CancellationToken cancellationToken);

    /// <summary>The folder of an installed model, or null when it is not installed.</summary>
    string? GetPathForModel(string modelId);

    bool IsInstalled(string modelId);
}

public enum ExchangeStatus
{
    Idle,
    Listening,
    Paused,
    Reconnecting,
    Completed
}

/// <summary>One AI exchange of a session: what was asked under which label, and the answer or error.</summary>
public sealed class Exchange
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string PlaybookId { get; set; } = PlaybookRegistry.GeneralId;
    public string Label { get; set; } = string.Empty;
    public string Question { get; set; } = string.Empty;
    public string Answer { get; set; } = string.Empty;
    public string? Error { get; set; }
    public bool IsPending { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
}

/// <summary>One session: its playbook, transcript and exchanges; saved to the history when it ends.</summary>
public sealed class SessionRecord
{
    public string Id { get; set; } = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6];
    public string Title { get; set; } = string.Empty;
    public string PlaybookId { get; set; } = PlaybookRegistry.GeneralId;
    public string PlaybookName { get; set; } = string.Empty;
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset? EndedAt { get; set; }
    public List<TranscriptSegment> Transcript { get; set; } = [];
    public List<Exchange> Exchanges { get; set; } = [];

    public TimeSpan Duration => (EndedAt ?? DateTimeOffset.Now) - StartedAt;

    public int TurnCount => Transcript.Count;

    public int WordCount => Transcript.Sum(segment => segment.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
}

/// <summary>The session history store: finished sessions as JSON files in the app data folder.</summary>
public interface IHistoryStore
{
    Task SaveAsync(SessionRecord record, CancellationToken cancellationToken = default);

    /// <summary>Every saved session's summary, newest first.</summary>
    Task<IReadOnlyList<SessionSummary>> ListAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SessionSummary>> ListRecentAsync(CancellationToken cancellationToken = default);

    Task<SessionRecord?> GetAsync(string id, CancellationToken cancellationToken = default);

    Task DeleteAsync(string id, CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);

    /// <summary>Removes the sessions older than the retention and returns how many were removed.</summary>
    Task<int> PurgeAsync(int retentionDays, CancellationToken cancellationToken = default);
}

/// <summary>The recording (privacy) state.</summary>
public sealed class PrivacyState(bool isRecording, bool hasAlert)
{
    public bool IsRecording() => isRecording;

    public bool IsActive() => isRecording;

    public bool HasAlert() => hasAlert;
}

/// <summary>The recording state: read, set, and reloaded after a settings or licence change.</summary>
public interface IPrivacyStore
{
    event EventHandler? StateChanged;

    PrivacyState GetState();

    PrivacyState GetCurrent();

    Task SetRecordingAsync(bool enabled, CancellationToken cancellationToken = default);

    Task ReloadAsync(CancellationToken cancellationToken);
}

/// <summary>The context that the enabled Sources documents give the running session.</summary>
public sealed record SourceProfile(IReadOnlyList<DocumentEntry> Documents)
{
    public string BuildContext() => string.Join("\n\n", Documents.Select(document => "## " + document.Title + "\n" + document.Text));
}

public interface IProfileSource
{
    bool IsSupported();

    Task<SourceProfile?> LoadProfileAsync(CancellationToken cancellationToken = default);
}

/// <summary>Hardware commands to the live page.</summary>
public enum DeviceCommand
{
    ScrollUp,
    ScrollDown,
    Refresh
}

public interface IDeviceMonitor
{
    void SubscribeDeviceChanged(Action<DeviceCommand> handler);

    void UnsubscribeDeviceChanged(Action<DeviceCommand> handler);
}
