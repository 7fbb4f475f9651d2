/*
 * Blazor settings page at /settings that draws a row of tab buttons and the section for the active
 * tab. It turns user actions into updates of app settings, stored API keys, license state,
 * transcription model downloads and history. BuildRenderTree builds the markup by hand: the tab
 * row comes from the Tabs table, and each section is a SectionHeader whose child content is a
 * per-tab render method, chosen by comparing _activeTab with the tab keys. OnInitializedAsync
 * subscribes to license and settings events and loads the page's data, and Dispose undoes those
 * subscriptions. Most edits pass a small change object's Apply delegate to SaveSettingsAsync,
 * while long operations set a busy flag, clear stale results and render before awaiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

[Route("/settings")]
public sealed partial class SettingsPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Tab table with eight entries of key, title and icon, all read from resources. The array
    /// order is the button order in the tab row. Each Key is compared with _activeTab to mark the
    /// active button and to pick which section renders.
    /// </summary>
    private static readonly (string Key, string Title, string Icon)[] Tabs =
    {
        (ResourceStrings.Get(1651059321), ResourceStrings.Get(1651059307), ResourceStrings.Get(1651064054)),
        (ResourceStrings.Get(1651092983), ResourceStrings.Get(1651101870), ResourceStrings.Get(1651076293)),
        (ResourceStrings.Get(1651092967), ResourceStrings.Get(1651103638), ResourceStrings.Get(1651103655)),
        (ResourceStrings.Get(1651092955), ResourceStrings.Get(1651103434), ResourceStrings.Get(1651055402)),
        (ResourceStrings.Get(1651059224), ResourceStrings.Get(1651103148), ResourceStrings.Get(1651063661)),
        (ResourceStrings.Get(1651092935), ResourceStrings.Get(1651102843), ResourceStrings.Get(1651059246)),
        (ResourceStrings.Get(1651092529), ResourceStrings.Get(1651104573), ResourceStrings.Get(1651076116)),
        (ResourceStrings.Get(1651071581), ResourceStrings.Get(1651059587), ResourceStrings.Get(1651054362)),
    };

    /// <summary>
    /// Five volume steps from full down to 0.4, each 0.15 apart (1, 0.85, 0.7, 0.55, 0.4), each
    /// paired with a resource label.
    /// </summary>
    private static readonly (double Value, string Label)[] VolumeLevels =
    {
        (1d, ResourceStrings.Get(1651092518)),
        (0.85, ResourceStrings.Get(1651092498)),
        (0.7, ResourceStrings.Get(1651092504)),
        (0.55, ResourceStrings.Get(1651092486)),
        (0.4, ResourceStrings.Get(1651092492)),
    };

    /// <summary>
    /// Starts on the same key as Tabs[1], so the second tab is active unless OnInitializedAsync
    /// finds a non-blank Tab value.
    /// </summary>
    private string _activeTab = ResourceStrings.Get(1651092983);
    private string? _statusText;
    private bool _disposed;
    private string _keyInput = string.Empty;
    /// <summary>
    /// Busy guard shared by ActivateKeyAsync and RefreshKeyStatusAsync, so a second request of
    /// either kind returns at once while one is still running.
    /// </summary>
    private bool _isActivating;
    private string? _keyStatusMessage;
    private bool _keyStatusIsError;
    private string _chatKeyInput = string.Empty;
    private string _transcriptionKeyInput = string.Empty;
    private bool _showChatKey;
    private bool _showTranscriptionKey;
    private bool _hasChatKey;
    private bool _hasTranscriptionKey;
    private bool _isTestingChat;
    private bool _isTestingTranscription;
    private ChatResult? _chatTestResult;
    private TranscriptionResult? _transcriptionTestResult;
    private bool _isDownloading;
    private bool _isCheckingModel;
    private bool _downloadFailed;
    private string? _downloadMessage;
    /// <summary>
    /// Progress shown during DownloadVoskModelAsync. It starts at 0 bytes of the model's size and
    /// is then fed by the Progress&lt;DownloadProgress&gt; callback.
    /// </summary>
    private DownloadProgress? _downloadProgress;
    private TranscriptionResult? _modelCheckResult;
    private List<AudioTrack> _microphones = new List<AudioTrack>();
    private AudioTrack? _selectedMicrophone;
    private List<AudioTrack> _systemTracks = new List<AudioTrack>();
    /// <summary>
    /// When true, an extra icon-and-text badge is rendered inside the header element.
    /// </summary>
    private bool _showHeaderBadge;
    /// <summary>
    /// The poll and hide timers are disposed in Dispose, whether or not they were ever created.
    /// </summary>
    private System.Threading.Timer? _pollTimer;
    private System.Threading.Timer? _hideTimer;
    private int _historyCount;

    /// <summary>
    /// Sequence numbers are literal constants because Blazor's diff matches frames by them across
    /// renders. Inside the tab loop, numbers 22 to 30 repeat for every button, which the diff
    /// accepts for repeated content from one source position. The gaps between the section blocks
    /// keep each section's numbers distinct.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the document title through the PageTitle component, with a fixed markup fragment as
        // its child content.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, ResourceStrings.Get(1651077023), (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Settings");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, ResourceStrings.Get(1651092602));
        builder.OpenElement(4, ResourceStrings.Get(1651111217));
        builder.AddAttribute(5, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651111202));
        builder.AddMarkupContent(6, ResourceStrings.Get(1651092577));
        builder.OpenElement(7, ResourceStrings.Get(1651075987));
        builder.AddAttribute(8, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651004220));
        // The badge is only added while _showHeaderBadge is true. Nothing else in this render
        // depends on it.
        if (_showHeaderBadge)
        {
            builder.OpenElement(9, ResourceStrings.Get(1651076514));
            builder.AddAttribute(10, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651004166));
            builder.OpenComponent<IconComponent>(11);
            builder.AddComponentParameter(12, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651055641));
            builder.AddComponentParameter(13, ResourceStrings.Get(1651076108), 13);
            builder.CloseComponent();
            builder.AddMarkupContent(14, ResourceStrings.Get(1651004236));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, ResourceStrings.Get(1651092602));
        builder.OpenElement(16, ResourceStrings.Get(1651075987));
        builder.AddAttribute(17, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651004312));
        builder.OpenElement(18, ResourceStrings.Get(1651075987));
        builder.AddAttribute(19, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651004415));
        builder.OpenElement(20, ResourceStrings.Get(1651075987));
        builder.AddAttribute(21, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651003963));
        for (var i = 0; i < Tabs.Length; i++)
        {
            // Each button gets its own TabCapture that holds this iteration's tuple and the page.
            // The click callback is built from that instance's Select, so it does not depend on
            // the loop index i after the loop moves on.
            var tab = new TabCapture { Owner = this, Entry = Tabs[i] };
            builder.OpenElement(22, ResourceStrings.Get(1651075815));
            builder.AddAttribute(23, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651083080));
            // A boolean attribute value is rendered by Blazor as a present attribute when true and
            // left out when false. Only the button whose key equals _activeTab gets it.
            builder.AddAttribute(24, ResourceStrings.Get(1651109352), _activeTab == tab.Entry.Key);
            // Because the callback is created with this page as receiver, Blazor re-renders the
            // page after the handler finishes.
            builder.AddAttribute(25, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, tab.Select));
            builder.OpenComponent<IconComponent>(26);
            builder.AddComponentParameter(27, ResourceStrings.Get(1651076137), tab.Entry.Icon);
            builder.AddComponentParameter(28, ResourceStrings.Get(1651076108), 13);
            builder.CloseComponent();
            builder.AddMarkupContent(29, ResourceStrings.Get(1651108361));
            builder.AddContent(30, tab.Entry.Title);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, ResourceStrings.Get(1651004018));
        builder.OpenElement(32, ResourceStrings.Get(1651075987));
        builder.AddAttribute(33, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651004029));
        // The license section is tested with its own if, outside the else-if chain below. If
        // _activeTab matches none of the keys, only the tab row and empty containers render.
        if (_activeTab == ResourceStrings.Get(1651059321))
        {
            // License status is fetched on each render of this tab and wrapped with the page, so
            // the capture's Render can draw the license body as the header's child content.
            var license = new SessionRouteCapture { Owner = this, Info = ConversationClient.GetLicenseStatus() };
            builder.OpenComponent<SectionHeader>(34);
            builder.AddComponentParameter(35, ResourceStrings.Get(1651098867), ResourceStrings.Get(1651059307));
            builder.AddComponentParameter(36, ResourceStrings.Get(1651098818), ResourceStrings.Get(1651003978));
            builder.AddAttribute(37, ResourceStrings.Get(1651077023), new RenderFragment(license.Render));
            builder.CloseComponent();
        }
        // At most one branch of this chain runs. Several headers reuse the same resource string as
        // the matching tab's title.
        if (_activeTab == ResourceStrings.Get(1651092983))
        {
            builder.OpenComponent<SectionHeader>(119);
            builder.AddComponentParameter(120, ResourceStrings.Get(1651098867), ResourceStrings.Get(1651003719));
            builder.AddComponentParameter(121, ResourceStrings.Get(1651098818), ResourceStrings.Get(1651003833));
            builder.AddAttribute(122, ResourceStrings.Get(1651077023), new RenderFragment(RenderChatTab));
            builder.CloseComponent();
        }
        else if (_activeTab == ResourceStrings.Get(1651092967))
        {
            builder.OpenComponent<SectionHeader>(283);
            builder.AddComponentParameter(284, ResourceStrings.Get(1651098867), ResourceStrings.Get(1651003427));
            builder.AddComponentParameter(285, ResourceStrings.Get(1651098818), ResourceStrings.Get(1651003412));
            builder.AddAttribute(286, ResourceStrings.Get(1651077023), new RenderFragment(RenderTranscriptionTab));
            builder.CloseComponent();
        }
        else if (_activeTab == ResourceStrings.Get(1651092955))
        {
            builder.OpenComponent<SectionHeader>(516);
            builder.AddComponentParameter(517, ResourceStrings.Get(1651098867), ResourceStrings.Get(1651003522));
            builder.AddComponentParameter(518, ResourceStrings.Get(1651098818), ResourceStrings.Get(1651003638));
            builder.AddAttribute(519, ResourceStrings.Get(1651077023), new RenderFragment(RenderAudioTab));
            builder.CloseComponent();
        }
        else if (_activeTab == ResourceStrings.Get(1651059224))
        {
            builder.OpenComponent<SectionHeader>(704);
            builder.AddComponentParameter(705, ResourceStrings.Get(1651098867), ResourceStrings.Get(1651103148));
            builder.AddComponentParameter(706, ResourceStrings.Get(1651098818), ResourceStrings.Get(1651005209));
            builder.AddAttribute(707, ResourceStrings.Get(1651077023), new RenderFragment(RenderSessionTab));
            builder.CloseComponent();
        }
        else if (_activeTab == ResourceStrings.Get(1651092935))
        {
            builder.OpenComponent<SectionHeader>(867);
            builder.AddComponentParameter(868, ResourceStrings.Get(1651098867), ResourceStrings.Get(1651005338));
            builder.AddComponentParameter(869, ResourceStrings.Get(1651098818), ResourceStrings.Get(1651005426));
            builder.AddAttribute(870, ResourceStrings.Get(1651077023), new RenderFragment(RenderPrivacyTab));
            builder.CloseComponent();
        }
        else if (_activeTab == ResourceStrings.Get(1651092529))
        {
            builder.OpenComponent<SectionHeader>(922);
            builder.AddComponentParameter(923, ResourceStrings.Get(1651098867), ResourceStrings.Get(1651104573));
            builder.AddComponentParameter(924, ResourceStrings.Get(1651098818), ResourceStrings.Get(1651004979));
            builder.AddAttribute(925, ResourceStrings.Get(1651077023), new RenderFragment(RenderAppearanceTab));
            builder.CloseComponent();
        }
        else if (_activeTab == ResourceStrings.Get(1651071581))
        {
            builder.OpenComponent<SectionHeader>(970);
            builder.AddComponentParameter(971, ResourceStrings.Get(1651098867), ResourceStrings.Get(1651004929));
            builder.AddComponentParameter(972, ResourceStrings.Get(1651098818), ResourceStrings.Get(1651005054));
            builder.AddAttribute(973, ResourceStrings.Get(1651077023), new RenderFragment(RenderDataTab));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// A non-blank Tab value replaces the default tab. Events are subscribed before the loads, so
    /// changes raised while loading still reach the handlers. Blazor may render once at the first
    /// incomplete await, so the microphone lists and history count can show as empty or zero until
    /// loading finishes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!string.IsNullOrWhiteSpace(Tab))
            _activeTab = Tab;

        ConversationClient.Updated += OnLicenseUpdated;
        Settings.Changed += OnSettingsChanged;
        await Settings.LoadAsync(default);
        await LoadKeyFlagsAsync();
        await ConversationClient.RefreshAsync(default);
        _microphones = Capture.GetTracks(AudioSource.Microphone).ToList();
        _selectedMicrophone = Capture.GetCurrentTrack();
        _systemTracks = Capture.GetTracks(AudioSource.System).ToList();
        // The history count is the number of entries ListAsync returns, not a separate count
        // query.
        _historyCount = (await History.ListAsync(default)).Count;
    }

    /// <summary>
    /// _disposed is set first, so InvokeSafe and RequestRender calls still pending bail out before
    /// touching the renderer. The unsubscriptions match the ones made in OnInitializedAsync.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        ConversationClient.Updated -= OnLicenseUpdated;
        Settings.Changed -= OnSettingsChanged;
        _pollTimer?.Dispose();
        _hideTimer?.Dispose();
    }

    private async Task ReloadSettingsAsync()
    {
        await Settings.ReloadAsync(default);
        NotifyStateChanged();
    }

    /// <summary>
    /// The flag and the cleared result are rendered before the await, so the old result disappears
    /// while the check runs. The finally resets the flag even when the engine throws. That
    /// exception is not caught here.
    /// </summary>
    private async Task TestTranscriptionAsync()
    {
        _isTestingTranscription = true;
        _transcriptionTestResult = null;
        StateHasChanged();
        try
        {
            var engine = await EngineSelector.GetEngineAsync(default);
            _transcriptionTestResult = await engine.CheckAsync(default);
        }
        finally
        {
            _isTestingTranscription = false;
        }
    }

    private static async Task OpenDataFolderAsync()
    {
        try
        {
            // Builds a Uri from a resource prefix plus the app data path, with backslashes turned
            // into forward slashes. For example, C:\Data\App becomes C:/Data/App after the prefix.
            // Any failure, such as an invalid Uri or a launcher error, is swallowed and nothing is
            // shown.
            await Launcher.Default.OpenAsync(new Uri(ResourceStrings.Get(1651092802) + FileSystem.AppDataDirectory.Replace('\\', '/')));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Guarded by _isActivating like RefreshKeyStatusAsync. The status message and error flag both
    /// come from the parse result.
    /// </summary>
    private async Task ActivateKeyAsync()
    {
        if (_isActivating)
            return;
        _isActivating = true;
        _keyStatusMessage = null;
        try
        {
            var result = await ConversationClient.ParseAsync(_keyInput, default);
            _keyStatusMessage = result.GetMessage();
            _keyStatusIsError = !result.IsValid();
            if (result.IsValid())
            {
                // The input is cleared only on a valid key, so a rejected key stays in the box for
                // correction. Privacy is reloaded only after success.
                _keyInput = string.Empty;
                await Privacy.ReloadAsync(default);
            }
        }
        finally
        {
            _isActivating = false;
        }
    }

    /// <summary>
    /// Each Apply method below wraps its argument in a change object and passes that object's Apply
    /// to SaveSettingsAsync. The bool says whether Privacy.ReloadAsync follows the update. This one
    /// passes false.
    /// </summary>
    private async Task ApplyUseSourcesAsync(bool enabled)
    {
        var capture = new UseSourcesChange { Flag = enabled };
        await SaveSettingsAsync(capture.Apply, false);
    }

    private async Task RefreshSettingsAsync()
    {
        await Settings.ReloadAsync(default);
        NotifyStateChanged();
    }

    /// <summary>
    /// Passes true, so the privacy state is reloaded after the update.
    /// </summary>
    private async Task ApplyLocalOnlyAsync(bool forced)
    {
        var capture = new LocalOnlyChange { Enabled = forced };
        await SaveSettingsAsync(capture.Apply, true);
    }

    /// <summary>
    /// The model comes from the current VoskModelId. Its size seeds the progress value, so the bar
    /// starts at 0 of the model's size. Busy state and cleared messages are rendered before the
    /// download starts.
    /// </summary>
    private async Task DownloadVoskModelAsync()
    {
        var model = ModelCatalog.Find(Settings.GetSettings().Transcription.VoskModelId);
        _isDownloading = true;
        _downloadFailed = false;
        _downloadMessage = null;
        _modelCheckResult = null;
        _downloadProgress = new DownloadProgress(DownloadPhase.Downloading, 0L, model.GetSize());
        StateHasChanged();

        try
        {
            // Progress<T> captures the current synchronization context when it is built here. Each
            // OnDownloadProgress report is posted back to the page's context.
            var progress = new Progress<DownloadProgress>(OnDownloadProgress);
            await FileDownloader.DownloadAsync(model.GetId(), progress, default);
            _downloadMessage = ResourceStrings.Get(1651093190) + model.GetName() + ResourceStrings.Get(1651092791);
        }
        catch (OperationCanceledException)
        {
            _downloadFailed = true;
            _downloadMessage = ResourceStrings.Get(1651092740);
        }
        catch (Exception ex)
        {
            _downloadFailed = true;
            _downloadMessage = ResourceStrings.Get(1651092842) + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the busy flag always clears and the final
            // message renders.
            _isDownloading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Applies a fresh AppSettings instance through the settings store, then reloads privacy state
    /// and re-renders. This is the same sequence as SaveSettingsAsync with record=true.
    /// </summary>
    private async Task ResetSettingsAsync()
    {
        var capture = new ResetChange { Defaults = new AppSettings() };
        await Settings.UpdateAsync(capture.Apply, default);
        await Privacy.ReloadAsync(default);
        NotifyStateChanged();
    }

    /// <summary>
    /// The old test result is dropped because it described the removed key. The flags are read back
    /// from the key store instead of being set to false directly.
    /// </summary>
    private async Task RemoveTranscriptionKeyAsync()
    {
        await Keys.RemoveAsync(ResourceStrings.Get(1651111906), default);
        _transcriptionTestResult = null;
        await LoadKeyFlagsAsync();
        NotifyStateChanged();
    }

    /// <summary>
    /// A null select value becomes a null Text in the change object.
    /// </summary>
    private async Task HandleChatModelChangedAsync(ChangeEventArgs args)
    {
        var capture = new ChatModelChange { Text = args.Value?.ToString() };
        await SaveSettingsAsync(capture.Apply, false);
    }

    private async Task ApplyResponseLengthAsync(ResponseLength length)
    {
        var capture = new ResponseLengthChange { Length = length };
        await SaveSettingsAsync(capture.Apply, false);
    }

    private async Task ApplyCompactNavigationAsync(bool flag)
    {
        var capture = new CompactNavigationChange { Flag = flag };
        await SaveSettingsAsync(capture.Apply, false);
    }

    /// <summary>
    /// Passes true, like the other recording-related options: microphone, system audio, indicator,
    /// transcript sending, volume and local-only.
    /// </summary>
    private async Task ApplyRecordingEnabledAsync(bool forced)
    {
        var capture = new RecordingEnabledChange { Enabled = forced };
        await SaveSettingsAsync(capture.Apply, true);
    }

    /// <summary>
    /// Uses the same key name as RemoveChatKeyAsync and LoadKeyFlagsAsync. Clearing the input and
    /// test result after the write means the next test runs against the stored key.
    /// </summary>
    private async Task SaveChatKeyAsync()
    {
        await Keys.WriteAsync(ResourceStrings.Get(1651076003), _chatKeyInput, default);
        _chatKeyInput = string.Empty;
        _chatTestResult = null;
        await LoadKeyFlagsAsync();
        NotifyStateChanged();
    }

    /// <summary>
    /// Lets synchronous callers queue work on the renderer's dispatcher without awaiting it. It
    /// returns early after Dispose. If the renderer is torn down between that check and the call,
    /// the cancellation and disposal exceptions are swallowed.
    /// </summary>
    private async void InvokeSafe(Func<Task> action)
    {
        if (_disposed)
            return;
        try
        {
            await InvokeAsync(action);
        }
        catch (TaskCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task HandleVoskModelChangedAsync(ChangeEventArgs e)
    {
        // The raw select value is resolved through ModelCatalog.Find, and the id from the result
        // is stored, not the raw string.
        var modelId = ModelCatalog.Find(e.Value?.ToString()).GetId();
        Settings.GetSettings().Transcription.VoskModelId = modelId;
        var model = ModelCatalog.Find(modelId);
        // The model's language is copied into the transcription language only when it is
        // non-blank. Otherwise the current language is kept.
        if (!string.IsNullOrWhiteSpace(model.GetLanguage()))
            Settings.GetSettings().Transcription.Language = model.GetLanguage();
        // The check result and download message belonged to the previous model, so both are
        // cleared before saving.
        _modelCheckResult = null;
        _downloadMessage = null;

        await SaveTranscriptionSettingsAsync();
    }

    /// <summary>
    /// Same busy pattern as TestTranscriptionAsync: clear, render, await, then reset the flag in
    /// finally.
    /// </summary>
    private async Task TestChatAsync()
    {
        _isTestingChat = true;
        _chatTestResult = null;
        StateHasChanged();
        try
        {
            _chatTestResult = await Chat.TestAsync(default);
        }
        finally
        {
            _isTestingChat = false;
        }
    }

    private async Task ApplyRecordMicrophoneAsync(bool flag)
    {
        var capture = new RecordMicrophoneChange { Flag = flag };
        await SaveSettingsAsync(capture.Apply, true);
    }

    private async Task ApplyShowIndicatorAsync(bool flag)
    {
        var capture = new ShowIndicatorChange { Flag = flag };
        await SaveSettingsAsync(capture.Apply, true);
    }

    /// <summary>
    /// Shares the _isActivating guard with ActivateKeyAsync. It asks for the current status without
    /// sending the key input, and reloads privacy state only when the status is valid.
    /// </summary>
    private async Task RefreshKeyStatusAsync()
    {
        if (_isActivating)
            return;
        _isActivating = true;
        _keyStatusMessage = null;
        try
        {
            var result = await ConversationClient.GetStatusAsync(default);
            _keyStatusMessage = result.GetMessage();
            _keyStatusIsError = !result.IsValid();
            if (result.IsValid())
                await Privacy.ReloadAsync(default);
        }
        finally
        {
            _isActivating = false;
        }
    }

    /// <summary>
    /// The count is set straight to zero after clearing, with no new list query.
    /// </summary>
    private async Task ClearHistoryAsync()
    {
        await History.ClearAsync(default);
        _historyCount = 0;
        NotifyStateChanged();
    }

    private async Task ApplyCaptureSystemAsync(bool enabled)
    {
        var capture = new CaptureSystemChange { Enabled = enabled };
        await SaveSettingsAsync(capture.Apply, false);
    }

    /// <summary>
    /// The provider is set on the live settings object first. Results and messages from the
    /// previous provider are cleared.
    /// </summary>
    private async Task SwitchProviderAsync(TranscriptionProvider newProvider)
    {
        Settings.GetSettings().Transcription.Provider = newProvider;
        _transcriptionTestResult = null;
        _modelCheckResult = null;
        _downloadMessage = null;

        if (newProvider == TranscriptionProvider.Vosk)
        {
            var voskModel = ModelCatalog.Find(Settings.GetSettings().Transcription.VoskModelId);
            var language = Settings.GetSettings().Transcription.Language;
            // When switching to Vosk, the configured model is kept if it is installed. Otherwise,
            // with a non-blank language such as fr, VoskModelId becomes the catalog's model for
            // fr. With a blank language the uninstalled model stays selected.
            if (!FileDownloader.IsInstalled(voskModel.GetId()) && !string.IsNullOrWhiteSpace(language))
                Settings.GetSettings().Transcription.VoskModelId = ModelCatalog.ForLanguage(language).GetId();
        }

        await SaveTranscriptionSettingsAsync();
    }

    private async Task HandleMicrophoneChangedAsync(ChangeEventArgs args)
    {
        var capture = new MicrophoneChange { Text = args.Value?.ToString() };
        await SaveSettingsAsync(capture.Apply, false);
        // After the save, the selection is read back from Capture, so the page shows the track
        // Capture reports rather than the raw select text.
        _selectedMicrophone = Capture.GetCurrentTrack();
    }

    private async Task ApplyCaptureMicrophoneAsync(bool flag)
    {
        var capture = new CaptureMicrophoneChange { Flag = flag };
        await SaveSettingsAsync(capture.Apply, false);
    }

    /// <summary>
    /// Any failure during the check is turned into an error TranscriptionResult instead of propagating, so
    /// the page always has a result to show.
    /// </summary>
    private async Task CheckModelAsync()
    {
        // Busy state and cleared results are rendered before the await, so stale output is hidden
        // while the check runs.
        _isCheckingModel = true;
        _modelCheckResult = null;
        _downloadMessage = null;
        StateHasChanged();
        try
        {
            _modelCheckResult = await Transcriber.CheckAsync(default);
        }
        catch (Exception ex)
        {
            _modelCheckResult = TranscriptionResult.FromError(ex.Message);
        }
        finally
        {
            _isCheckingModel = false;
        }
    }

    /// <summary>
    /// Removes history older than the configured RetentionDays, then recounts through ListAsync
    /// instead of computing how many entries were removed.
    /// </summary>
    private async Task PurgeHistoryAsync()
    {
        await History.PurgeAsync(Settings.GetSettings().Session.RetentionDays, default);
        _historyCount = (await History.ListAsync(default)).Count;
        NotifyStateChanged();
    }

    private async Task ReloadSettingsAndRecordingAsync()
    {
        await Settings.ReloadAsync(default);
        await Privacy.ReloadAsync(default);
        NotifyStateChanged();
    }

    private async Task ApplyAutoRespondAsync(bool flag)
    {
        var capture = new AutoRespondChange { Flag = flag };
        await SaveSettingsAsync(capture.Apply, false);
    }

    private async Task SaveTranscriptionKeyAsync()
    {
        await Keys.WriteAsync(ResourceStrings.Get(1651111906), _transcriptionKeyInput, default);
        _transcriptionKeyInput = string.Empty;
        _transcriptionTestResult = null;
        await LoadKeyFlagsAsync();
        NotifyStateChanged();
    }

    private async Task ApplySendTranscriptAsync(bool flag)
    {
        var capture = new SendTranscriptChange { Flag = flag };
        await SaveSettingsAsync(capture.Apply, true);
    }

    /// <summary>
    /// Single path for settings edits. The update delegate is applied through the settings store first.
    /// record=true then also records the session, which the callers use for options that affect it.
    /// A re-render is requested in every case.
    /// </summary>
    private async Task SaveSettingsAsync(Action<AppSettings> update, bool record)
    {
        await Settings.UpdateAsync(update, default);
        if (record)
            await Privacy.ReloadAsync(default);
        NotifyStateChanged();
    }

    /// <summary>
    /// Two sequential existence checks, using the same key names as the save and remove methods.
    /// </summary>
    private async Task LoadKeyFlagsAsync()
    {
        _hasChatKey = await Keys.ExistsAsync(ResourceStrings.Get(1651076003), default);
        _hasTranscriptionKey = await Keys.ExistsAsync(ResourceStrings.Get(1651111906), default);
    }

    private async Task RemoveChatKeyAsync()
    {
        await Keys.RemoveAsync(ResourceStrings.Get(1651076003), default);
        _chatTestResult = null;
        await LoadKeyFlagsAsync();
        NotifyStateChanged();
    }

    private async Task ApplyShowAudioMetersAsync(bool flag)
    {
        var capture = new ShowAudioMetersChange { Flag = flag };
        await SaveSettingsAsync(capture.Apply, false);
    }

    private async Task ApplyDensityAsync(DensityMode mode)
    {
        var capture = new DensityChange { Mode = mode };
        await SaveSettingsAsync(capture.Apply, false);
    }

    /// <summary>
    /// Only the Vosk provider is adjusted, but the transcription settings are saved in every case.
    /// </summary>
    private async Task MatchModelToLanguageAsync()
    {
        if (Settings.GetSettings().Transcription.Provider == TranscriptionProvider.Vosk)
        {
            var language = Settings.GetSettings().Transcription.Language;
            var model = ModelCatalog.Find(Settings.GetSettings().Transcription.VoskModelId);
            // Compares the model language with the first two characters of the setting, ignoring
            // case. For en-US the prefix is en, so a model tagged EN is kept and a model tagged de
            // is replaced by ForLanguage("en-US"). Math.Min keeps a one-character setting such as
            // e from overrunning Substring.
            if (!string.IsNullOrWhiteSpace(language) && !model.GetLanguage().Equals(language.Substring(0, Math.Min(2, language.Length)), StringComparison.OrdinalIgnoreCase))
            {
                Settings.GetSettings().Transcription.VoskModelId = ModelCatalog.ForLanguage(language).GetId();
                _modelCheckResult = null;
                _downloadMessage = null;
            }
        }

        await SaveTranscriptionSettingsAsync();
    }

    private async Task ApplyPersistSessionsAsync(bool flag)
    {
        var capture = new PersistSessionsChange { Flag = flag };
        await SaveSettingsAsync(capture.Apply, false);
    }

    /// <summary>
    /// Same guard and exception handling as InvokeSafe, but it only schedules StateHasChanged on
    /// the dispatcher.
    /// </summary>
    private async void RequestRender()
    {
        if (_disposed)
            return;
        try
        {
            await InvokeAsync(StateHasChanged);
        }
        catch (TaskCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Unlike DownloadVoskModelAsync, this shows no progress and sets no busy flag, and failures
    /// are not caught. The cleared state and success message are only set after the download
    /// completes.
    /// </summary>
    private async Task DownloadSelectedModelAsync()
    {
        var model = ModelCatalog.Find(Settings.GetSettings().Transcription.VoskModelId);
        await FileDownloader.DownloadAsync(model.GetId(), default);
        _modelCheckResult = null;
        _downloadFailed = false;
        _downloadMessage = ResourceStrings.Get(1651093207) + model.GetName() + ResourceStrings.Get(1651070457);
        StateHasChanged();
    }

    private async Task ApplyMuteAsync(bool flag)
    {
        var capture = new MuteChange { Flag = flag };
        await SaveSettingsAsync(capture.Apply, false);
    }

    /// <summary>
    /// After initializing the license and reloading privacy state, a fixed non-error status message
    /// is shown. The _isActivating guard is not used here.
    /// </summary>
    private async Task InitializeLicenseAsync()
    {
        await ConversationClient.InitializeAsync(default);
        await Privacy.ReloadAsync(default);
        _keyStatusMessage = ResourceStrings.Get(1651092813);
        _keyStatusIsError = false;
    }

    /// <summary>
    /// Passes true, so the privacy state is reloaded after the volume change.
    /// </summary>
    private async Task ApplyVolumeAsync(double volume)
    {
        var capture = new VolumeChange { Volume = volume };
        await SaveSettingsAsync(capture.Apply, true);
    }

    private async Task ApplyRecordSystemAudioAsync(bool flag)
    {
        var capture = new RecordSystemAudioChange { Flag = flag };
        await SaveSettingsAsync(capture.Apply, true);
    }

    private sealed partial class CaptureSystemChange
    {
        public bool Enabled;
    }

    private sealed partial class RecordingEnabledChange
    {
        public bool Enabled;
    }

    private sealed partial class LocalOnlyChange
    {
        public bool Enabled;
    }

    private sealed partial class MicrophoneChange
    {
        public string? Text;
    }

    private sealed partial class CaptureMicrophoneChange
    {
        public bool Flag;
    }

    private sealed partial class VolumeChange
    {
        public double Volume;
    }

    private sealed partial class ResetChange
    {
        /// <summary>
        /// Set to a new AppSettings by ResetSettingsAsync before its Apply is used.
        /// </summary>
        public AppSettings Defaults = null!;
    }

    private sealed partial class ShowAudioMetersChange
    {
        public bool Flag;
    }

    private sealed partial class SessionRouteCapture
    {
        public LicenseStatusHolder Info = null!;
        public SettingsPage Owner = null!;
    }

    private sealed partial class ShowIndicatorChange
    {
        public bool Flag;
    }

    private sealed partial class ResponseLengthChange
    {
        public ResponseLength Length = null!;
    }

    private sealed partial class MuteChange
    {
        public bool Flag;
    }

    private sealed partial class AutoRespondChange
    {
        public bool Flag;
    }

    private sealed partial class RecordMicrophoneChange
    {
        public bool Flag;
    }

    private sealed partial class CompactNavigationChange
    {
        public bool Flag;
    }

    private sealed partial class TabCapture
    {
        public (string Key, string Title, string Icon) Entry;
        public SettingsPage Owner = null!;
    }

    private sealed partial class RecordSystemAudioChange
    {
        public bool Flag;
    }

    private sealed partial class DensityChange
    {
        public DensityMode Mode;
    }

    private sealed partial class PersistSessionsChange
    {
        public bool Flag;
    }

    private sealed partial class SendTranscriptChange
    {
        public bool Flag;
    }

    private sealed partial class ChatModelChange
    {
        public string? Text;
    }

    private sealed partial class UseSourcesChange
    {
        public bool Flag;
    }
}
