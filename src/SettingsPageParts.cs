/*
 * Builds the settings page's tabs from small render fragments and connects each control to a
 * settings change. Each Render…Tab method reads the current settings on every render and emits
 * headings, buttons, toggles and inputs through the Line, Button, Toggle and Input helpers. The
 * nested change classes each set one settings field in their Apply method; ChatModelChange skips
 * blank names and ResetChange copies the defaults back. Because the tabs read the settings again
 * on each render, the licence and settings event handlers only need to request a render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Storage;

public sealed partial class SettingsPage
{
    /// <summary>
    /// The framework injects these after construction; default! only silences the nullable warning
    /// until then.
    /// </summary>
    [Inject] private IConversationClient ConversationClient { get; set; } = default!;
    [Inject] private ISettingsStore Settings { get; set; } = default!;
    [Inject] private IAudioCaptureService Capture { get; set; } = default!;
    [Inject] private IHistoryStore History { get; set; } = default!;
    [Inject] private SpeechEngineSelector EngineSelector { get; set; } = default!;
    [Inject] private IKeyStore Keys { get; set; } = default!;
    [Inject] private IChatClient Chat { get; set; } = default!;
    [Inject] private VoskTranscriber Transcriber { get; set; } = default!;
    [Inject] private IModelDownloader FileDownloader { get; set; } = default!;
    [Inject] private IPrivacyStore Privacy { get; set; } = default!;

    /// <summary>The tab to open on, from the query string (?tab=...).</summary>
    [Parameter, SupplyParameterFromQuery]
    public string? Tab { get; set; }

    private void NotifyStateChanged() => RequestRender();

    /// <summary>The licence section reads the status on each render, so an update only needs a render.</summary>
    private void OnLicenseUpdated(object? sender, EventArgs e) => RequestRender();

    /// <summary>The tabs read the settings on each render, so a save or reload only needs a render.</summary>
    private void OnSettingsChanged(object? sender, EventArgs e) => RequestRender();

    /// <summary>
    /// Saves the transcription settings that the caller changed in place, so the engine picks them up, and drops the
    /// previous engine's test result.
    /// </summary>
    private async Task SaveTranscriptionSettingsAsync()
    {
        // An update with an empty action is enough here, because the values were already written
        // to the settings object and UpdateAsync is what commits them.
        await Settings.UpdateAsync(_ => { }, default);
        // Once this is cleared, the result paragraph in RenderTranscriptionTab disappears, because
        // it is drawn only when the result is non-null.
        _transcriptionTestResult = null;
        NotifyStateChanged();
    }

    private void OnDownloadProgress(DownloadProgress progress)
    {
        // Kept for the transcription tab, which prints the phase and the megabytes from it while
        // _isDownloading is set.
        _downloadProgress = progress;
        RequestRender();
    }

    private void RenderChatTab(RenderTreeBuilder builder)
    {
        // Read on each render, so after a save the next render shows the stored values.
        var ai = Settings.GetSettings().Ai;
        builder.AddContent(0, Line("h3", "Chat key"));
        builder.AddContent(1, Line("p", _hasChatKey ? "A chat key is saved." : "No chat key is saved."));
        // The key box is a password field unless Show key is on; a null input is stored as empty
        // so that the Save button's blank check works.
        builder.AddContent(2, Input(_showChatKey ? "text" : "password", _chatKeyInput, value => _chatKeyInput = value ?? string.Empty));
        // Save stays disabled while the box is blank or whitespace, and Remove stays disabled
        // while no key is saved.
        builder.AddContent(3, Button("Save key", SaveChatKeyAsync, string.IsNullOrWhiteSpace(_chatKeyInput)));
        builder.AddContent(4, Button("Remove key", RemoveChatKeyAsync, !_hasChatKey));
        // Toggle expects an asynchronous callback, so this synchronous flag change returns a
        // completed task.
        builder.AddContent(5, Toggle("Show key", _showChatKey, show =>
        {
            _showChatKey = show;
            return Task.CompletedTask;
        }));
        builder.AddContent(6, Line("h3", "Model"));
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", "text");
        builder.AddAttribute(9, "value", ai.Model);
        // onchange rather than oninput, so the model is written when the field is committed (blur
        // or Enter), not on every keystroke.
        builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChatModelChangedAsync));
        builder.CloseElement();
        builder.AddContent(11, Line("h3", "Answer length"));
        foreach (var length in ResponseLength.All)
            builder.AddContent(12, Button($"{length.Name} ({length.MaxTokens} tokens)", () => ApplyResponseLengthAsync(length), ai.Length == length));
        builder.AddContent(13, Toggle("Send the Sources documents as context", ai.UseSources, ApplyUseSourcesAsync));
        builder.AddContent(14, Button(_isTestingChat ? "Testing…" : "Test chat", TestChatAsync, _isTestingChat));
        if (_chatTestResult is { } result)
            builder.AddContent(15, Line("p", (result.Success ? "OK: " : "Failed: ") + result.Message + $" ({result.ElapsedMs} ms)"));
    }

    private void RenderTranscriptionTab(RenderTreeBuilder builder)
    {
        var transcription = Settings.GetSettings().Transcription;
        builder.AddContent(0, Line("h3", "Provider"));
        // One button per provider enum value, in declaration order; the active provider's button
        // is disabled.
        foreach (var provider in Enum.GetValues<TranscriptionProvider>())
            builder.AddContent(1, Button(provider.ToString(), () => SwitchProviderAsync(provider), transcription.Provider == provider));
        builder.AddContent(2, Line("h3", "Transcription key"));
        builder.AddContent(3, Line("p", _hasTranscriptionKey ? "A transcription key is saved." : "No transcription key is saved."));
        builder.AddContent(4, Input(_showTranscriptionKey ? "text" : "password", _transcriptionKeyInput, value => _transcriptionKeyInput = value ?? string.Empty));
        builder.AddContent(5, Button("Save key", SaveTranscriptionKeyAsync, string.IsNullOrWhiteSpace(_transcriptionKeyInput)));
        builder.AddContent(6, Button("Remove key", RemoveTranscriptionKeyAsync, !_hasTranscriptionKey));
        builder.AddContent(7, Toggle("Show key", _showTranscriptionKey, show =>
        {
            _showTranscriptionKey = show;
            return Task.CompletedTask;
        }));
        builder.AddContent(8, Button(_isTestingTranscription ? "Testing…" : "Test transcription", TestTranscriptionAsync, _isTestingTranscription));
        if (_transcriptionTestResult is { } token)
            builder.AddContent(9, Line("p", token.IsSuccess ? $"OK ({token.ElapsedMs} ms) {token.Text}" : "Failed: " + token.Error));

        builder.AddContent(10, Line("h3", "Offline model"));
        // The model found for the saved id decides which option is selected and which download
        // button appears below.
        var model = ModelCatalog.Find(transcription.VoskModelId);
        builder.OpenElement(11, "select");
        builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleVoskModelChangedAsync));
        foreach (var entry in ModelCatalog.All)
        {
            builder.OpenElement(13, "option");
            builder.AddAttribute(14, "value", entry.Id);
            builder.AddAttribute(15, "selected", entry.Id == model.Id);
            // Sizes are divided by 1,000,000, so they show in decimal megabytes.
            builder.AddContent(16, $"{entry.DisplayName} ({entry.SizeBytes / 1_000_000} MB)");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddContent(17, Line("p", $"Language: {transcription.Language}"));
        builder.AddContent(18, Button("Match the model to the language", MatchModelToLanguageAsync));
        // An installed model offers a new download through DownloadSelectedModelAsync. Otherwise
        // the first download goes through DownloadVoskModelAsync, and that button is disabled
        // while a download runs.
        if (FileDownloader.IsInstalled(model.Id))
            builder.AddContent(19, Button("Download again", DownloadSelectedModelAsync));
        else
            builder.AddContent(20, Button(_isDownloading ? "Downloading…" : "Download", DownloadVoskModelAsync, _isDownloading));
        // Progress shows only while a download runs and at least one report has arrived.
        if (_isDownloading && _downloadProgress is { } progress)
            builder.AddContent(21, Line("p", $"{progress.Phase}: {progress.BytesDone / 1_000_000} of {progress.TotalBytes / 1_000_000} MB"));
        // The message paragraph is rendered even when the message is empty; a failure puts
        // "Failed: " in front of it.
        builder.AddContent(22, Line("p", _downloadFailed ? "Failed: " + _downloadMessage : _downloadMessage));
        builder.AddContent(23, Button(_isCheckingModel ? "Checking…" : "Check model", CheckModelAsync, _isCheckingModel));
        if (_modelCheckResult is { } check)
            builder.AddContent(24, Line("p", check.IsSuccess ? $"The model works ({check.ElapsedMs} ms)." : "Failed: " + check.Error));
    }

    private void RenderAudioTab(RenderTreeBuilder builder)
    {
        var audio = Settings.GetSettings().Audio;
        builder.AddContent(0, Line("h3", "Microphone"));
        builder.OpenElement(1, "select");
        builder.AddAttribute(2, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleMicrophoneChangedAsync));
        foreach (var track in _microphones)
        {
            builder.OpenElement(3, "option");
            builder.AddAttribute(4, "value", track.Id);
            // With no selected microphone, each track id is compared against null.
            builder.AddAttribute(5, "selected", track.Id == _selectedMicrophone?.Id);
            builder.AddContent(6, track.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddContent(7, Line("h3", "System audio"));
        builder.OpenElement(8, "ul");
        // System audio tracks are only listed here; none can be chosen.
        foreach (var track in _systemTracks)
            builder.AddContent(9, Line("li", track.Name));
        builder.CloseElement();
        builder.AddContent(10, Line("h3", "Volume"));
        foreach (var level in VolumeLevels)
            builder.AddContent(11, Button($"{level.Value * 100:0}%", () => ApplyVolumeAsync(level.Value), audio.Volume == level.Value));
        builder.AddContent(12, Toggle("Capture the microphone", audio.CaptureMicrophone, ApplyCaptureMicrophoneAsync));
        builder.AddContent(13, Toggle("Capture the system audio", audio.CaptureSystem, ApplyCaptureSystemAsync));
        builder.AddContent(14, Toggle("Mute the microphone", audio.MuteMicrophone, ApplyMuteAsync));
    }

    private void RenderSessionTab(RenderTreeBuilder builder)
    {
        var session = Settings.GetSettings().Session;
        builder.AddContent(0, Toggle("Answer automatically", session.AutoRespond, ApplyAutoRespondAsync));
        builder.AddContent(1, Toggle("Save sessions to the history", session.PersistSessions, ApplyPersistSessionsAsync));
        builder.AddContent(2, Line("p", $"{_historyCount} saved sessions"));
        // The label uses the saved RetentionDays; for example, 30 gives "Remove sessions older
        // than 30 days".
        builder.AddContent(3, Button($"Remove sessions older than {session.RetentionDays} days", PurgeHistoryAsync));
        // Delete all is disabled while _historyCount is zero; the purge button above has no such
        // check.
        builder.AddContent(4, Button("Delete all sessions", ClearHistoryAsync, _historyCount == 0));
    }

    private void RenderPrivacyTab(RenderTreeBuilder builder)
    {
        var settings = Settings.GetSettings();
        // RecordingEnabled sits at the top level of the settings, not under Privacy; PrivacyStore
        // falls back to it while it holds no recording value of its own.
        builder.AddContent(0, Toggle("Record speech into the transcript", settings.RecordingEnabled, ApplyRecordingEnabledAsync));
        builder.AddContent(1, Toggle("Keep speech on this machine", settings.Privacy.LocalOnly, ApplyLocalOnlyAsync));
        builder.AddContent(2, Toggle("Record the microphone", settings.Privacy.RecordMicrophone, ApplyRecordMicrophoneAsync));
        // PrivacyStore turns its alert on only when this flag, the indicator toggle below and the
        // audio tab's system capture are all set while recording.
        builder.AddContent(3, Toggle("Record the system audio", settings.Privacy.RecordSystemAudio, ApplyRecordSystemAudioAsync));
        builder.AddContent(4, Toggle("Show the recording indicator", settings.Privacy.ShowIndicator, ApplyShowIndicatorAsync));
        builder.AddContent(5, Toggle("Send the transcript with chat requests", settings.Privacy.SendTranscript, ApplySendTranscriptAsync));
    }

    private void RenderAppearanceTab(RenderTreeBuilder builder)
    {
        var appearance = Settings.GetSettings().Appearance;
        builder.AddContent(0, Toggle("Show audio meters", appearance.ShowAudioMeters, ApplyShowAudioMetersAsync));
        builder.AddContent(1, Toggle("Compact navigation", appearance.CompactNavigation, ApplyCompactNavigationAsync));
        builder.AddContent(2, Line("h3", "Density"));
        foreach (var mode in Enum.GetValues<DensityMode>())
            builder.AddContent(3, Button(mode.ToString(), () => ApplyDensityAsync(mode), appearance.Density == mode));
    }

    private void RenderDataTab(RenderTreeBuilder builder)
    {
        // FileSystem.AppDataDirectory is the MAUI app-data folder of this app.
        builder.AddContent(0, Line("p", "Data folder: " + FileSystem.AppDataDirectory));
        builder.AddContent(1, Button("Open the data folder", OpenDataFolderAsync));
        builder.AddContent(2, Button("Reload settings from disk", ReloadSettingsAsync));
        builder.AddContent(3, Button("Refresh", RefreshSettingsAsync));
        builder.AddContent(4, Button("Reload settings and recording state", ReloadSettingsAndRecordingAsync));
        builder.AddContent(5, Button("Reset all settings", ResetSettingsAsync));
    }

    /// <summary>
    /// Static because it needs no component state; a null text gives an empty element.
    /// </summary>
    private static RenderFragment Line(string element, string? text) => builder =>
    {
        builder.OpenElement(0, element);
        builder.AddContent(1, text);
        builder.CloseElement();
    };

    /// <summary>
    /// Sequence numbers restart at 0 inside each fragment, so callers can place many buttons
    /// without coordinating numbers. The callback is bound to this component, so the page
    /// re-renders after the click task finishes.
    /// </summary>
    private RenderFragment Button(string text, Func<Task> onClick, bool disabled = false) => builder =>
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "disabled", disabled);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(4, text);
        builder.CloseElement();
    };

    private RenderFragment Toggle(string label, bool value, Func<bool, Task> onChange) => builder =>
    {
        builder.OpenComponent<ToggleSwitch>(0);
        builder.AddComponentParameter(1, nameof(ToggleSwitch.Label), label);
        builder.AddComponentParameter(2, nameof(ToggleSwitch.Value), value);
        // Wrapping the handler in an EventCallback on this page makes the page render again after
        // the handler's task completes.
        builder.AddComponentParameter(3, nameof(ToggleSwitch.ValueChanged), EventCallback.Factory.Create(this, onChange));
        builder.CloseComponent();
    };

    private RenderFragment Input(string type, string value, Action<string?> change) => builder =>
    {
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "type", type);
        builder.AddAttribute(2, "value", value);
        // CreateBinder takes the current value and calls change with the new text on each input
        // event.
        builder.AddAttribute(3, "oninput", EventCallback.Factory.CreateBinder(this, change, value));
        builder.CloseElement();
    };

    private sealed partial class TabCapture
    {
        /// <summary>
        /// Switching tabs only writes this entry's key to the owner's _activeTab; the owner's next
        /// render shows the tab.
        /// </summary>
        public void Select() => Owner._activeTab = Entry.Key;
    }

    private sealed partial class CaptureSystemChange
    {
        /// <summary>
        /// Each change class sets one field on the settings object it receives; ChatModelChange and
        /// ResetChange differ.
        /// </summary>
        public void Apply(AppSettings settings) => settings.Audio.CaptureSystem = Enabled;
    }

    private sealed partial class CaptureMicrophoneChange
    {
        public void Apply(AppSettings settings) => settings.Audio.CaptureMicrophone = Flag;
    }

    private sealed partial class MicrophoneChange
    {
        public void Apply(AppSettings settings) => settings.Audio.MicrophoneId = Text;
    }

    private sealed partial class VolumeChange
    {
        public void Apply(AppSettings settings) => settings.Audio.Volume = Volume;
    }

    private sealed partial class MuteChange
    {
        public void Apply(AppSettings settings) => settings.Audio.MuteMicrophone = Flag;
    }

    private sealed partial class AutoRespondChange
    {
        public void Apply(AppSettings settings) => settings.Session.AutoRespond = Flag;
    }

    private sealed partial class PersistSessionsChange
    {
        public void Apply(AppSettings settings) => settings.Session.PersistSessions = Flag;
    }

    private sealed partial class ShowAudioMetersChange
    {
        public void Apply(AppSettings settings) => settings.Appearance.ShowAudioMeters = Flag;
    }

    private sealed partial class CompactNavigationChange
    {
        public void Apply(AppSettings settings) => settings.Appearance.CompactNavigation = Flag;
    }

    private sealed partial class DensityChange
    {
        public void Apply(AppSettings settings) => settings.Appearance.Density = Mode;
    }

    private sealed partial class ChatModelChange
    {
        /// <summary>A blank model name is ignored, so the chat keeps a usable model.</summary>
        public void Apply(AppSettings settings)
        {
            // Whitespace alone counts as blank; any other name is stored trimmed, so " my-model "
            // becomes "my-model".
            if (!string.IsNullOrWhiteSpace(Text))
                settings.Ai.Model = Text.Trim();
        }
    }

    private sealed partial class ResponseLengthChange
    {
        public void Apply(AppSettings settings) => settings.Ai.Length = Length;
    }

    private sealed partial class UseSourcesChange
    {
        public void Apply(AppSettings settings) => settings.Ai.UseSources = Flag;
    }

    private sealed partial class RecordingEnabledChange
    {
        public void Apply(AppSettings settings) => settings.RecordingEnabled = Enabled;
    }

    private sealed partial class LocalOnlyChange
    {
        public void Apply(AppSettings settings) => settings.Privacy.LocalOnly = Enabled;
    }

    private sealed partial class RecordMicrophoneChange
    {
        public void Apply(AppSettings settings) => settings.Privacy.RecordMicrophone = Flag;
    }

    private sealed partial class RecordSystemAudioChange
    {
        /// <summary>
        /// Clearing this turns PrivacyStore's alert off even while recording, because the alert
        /// needs this flag.
        /// </summary>
        public void Apply(AppSettings settings) => settings.Privacy.RecordSystemAudio = Flag;
    }

    private sealed partial class ShowIndicatorChange
    {
        public void Apply(AppSettings settings) => settings.Privacy.ShowIndicator = Flag;
    }

    private sealed partial class SendTranscriptChange
    {
        public void Apply(AppSettings settings) => settings.Privacy.SendTranscript = Flag;
    }

    /// <summary>The reset: every top-level member of Chunk replaces the current one.</summary>
    private sealed partial class ResetChange
    {
        /// <summary>
        /// Eight members are assigned from Defaults: the six sections, plus DefaultPlaybookId and
        /// RecordingEnabled.
        /// </summary>
        public void Apply(AppSettings settings)
        {
            settings.Transcription = Defaults.Transcription;
            settings.Session = Defaults.Session;
            settings.Ai = Defaults.Ai;
            settings.Appearance = Defaults.Appearance;
            settings.Audio = Defaults.Audio;
            settings.Privacy = Defaults.Privacy;
            settings.DefaultPlaybookId = Defaults.DefaultPlaybookId;
            settings.RecordingEnabled = Defaults.RecordingEnabled;
        }
    }
}
