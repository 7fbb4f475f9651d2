/// <summary>
///     Everything the user can set, saved as one JSON file by <see cref="SettingsStore"/>.
/// </summary>
public sealed class AppSettings
{
    public TranscriptionSettings Transcription { get; set; } = new();

    public SessionSettings Session { get; set; } = new();

    public AiSettings Ai { get; set; } = new();

    public AppearanceSettings Appearance { get; set; } = new();

    public AudioSettings Audio { get; set; } = new();

    public PrivacySettings Privacy { get; set; } = new();

    public string DefaultPlaybookId { get; set; } = PlaybookRegistry.GeneralId;

    /// <summary>Whether speech is recorded into the transcript at all (the privacy switch).</summary>
    public bool RecordingEnabled { get; set; } = true;
}

/// <summary>Chat model settings; an empty BaseUrl uses the address the host configures for "ai-provider".</summary>
public sealed class AiSettings
{
    public string BaseUrl { get; set; } = string.Empty;

    public string Model { get; set; } = "gpt-4o-mini";

    public ResponseLength Length { get; set; } = ResponseLength.Standard;

    /// <summary>Whether the context from Sources goes with each request.</summary>
    public bool UseSources { get; set; } = true;
}

public sealed class AppearanceSettings
{
    public bool ShowAudioMeters { get; set; } = true;

    public bool CompactNavigation { get; set; }

    public DensityMode Density { get; set; } = DensityMode.Comfortable;
}

public sealed class AudioSettings
{
    public bool CaptureMicrophone { get; set; } = true;

    public bool CaptureSystem { get; set; } = true;

    public bool MuteMicrophone { get; set; }

    public string? MicrophoneId { get; set; }

    public double Volume { get; set; } = 1d;
}

/// <summary>What is recorded and sent while recording is on.</summary>
public sealed class PrivacySettings
{
    public bool RecordMicrophone { get; set; } = true;

    public bool RecordSystemAudio { get; set; } = true;

    /// <summary>Whether the recording alert is shown while others' voices are recorded.</summary>
    public bool ShowIndicator { get; set; } = true;

    /// <summary>Whether the transcript turns go with each chat request.</summary>
    public bool SendTranscript { get; set; } = true;

    /// <summary>Keeps speech on this machine: the offline engine is used whatever provider is chosen.</summary>
    public bool LocalOnly { get; set; }
}

/// <summary>How long answers may be: a named preset of the chat request's token limit.</summary>
public sealed record ResponseLength(string Name, int MaxTokens)
{
    public static readonly ResponseLength Brief = new("Brief", 300);
    public static readonly ResponseLength Standard = new("Standard", 900);
    public static readonly ResponseLength Detailed = new("Detailed", 2000);
    public static readonly ResponseLength[] All = [Brief, Standard, Detailed];
}

public enum DensityMode
{
    Comfortable,
    Compact
}

public enum TranscriptionProvider
{
    Vosk,
    OpenAI,
    Groq
}
