/*
 * Helper members for the live session page. They decide what blocks a session from starting, read
 * state from the controller that SessionManager supplies, and pass user actions such as pausing,
 * applying a playbook or dismissing warnings on to it. Session and device events are raised
 * outside the render context, so they are routed through InvokeAsync before the page re-renders or
 * handles a command.
 */
using Microsoft.AspNetCore.Components;

public sealed partial class LiveSessionPage
{
    /// <summary>
    /// Once the notice is dismissed, it stays hidden for the life of this component instance, even
    /// if the blocking condition changes.
    /// </summary>
    private bool blockingNoticeDismissed;

    /// <summary>The playbook asked for in the address (?playbook=id), which wins over the saved default.</summary>
    [Parameter, SupplyParameterFromQuery(Name = "playbook")]
    public string? RequestedPlaybookId { get; set; }

    /// <summary>Why a session can't start yet: no chat key, or no speech engine ready. Null when nothing blocks.</summary>
    private string? BlockingNotice =>
        blockingNoticeDismissed ? null
        : !hasChatKey ? "Add an AI chat key in Settings to get answers."
        : !isSpeechModelReady && !hasTranscriptionKey ? "Download a speech model or add a transcription key in Settings."
        : null;

    private RenderFragment PageTitleContent => builder => builder.AddContent(0, "Live session");

    private SessionController GetController() => SessionManager.GetController();

    /// <summary>
    /// The active record's playbook takes precedence. The page's own selection is used only when no
    /// record is active.
    /// </summary>
    private PersonaPreset CurrentPlaybook() => PlaybookCatalog.FindItem(GetController().GetActiveRecord()?.PlaybookId ?? selectedPlaybookId);

    /// <summary>
    /// Completed counts as not running, as does any status not listed here. IsReviewMode covers
    /// Completed separately.
    /// </summary>
    private bool IsSessionRunning() => GetController().GetStatus() is ExchangeStatus.Listening or ExchangeStatus.Paused or ExchangeStatus.Reconnecting;

    /// <summary>A stopped session stays on screen for review, where quick actions still work.</summary>
    private bool IsReviewMode() => GetController().GetStatus() == ExchangeStatus.Completed;

    private LevelMeter? GetLevelReport(AudioSource source) => Capture.GetLevel(source);

    private void SelectPrimaryMode() => pendingMode = ResourceStrings.Get(1651107361);

    private void SelectSecondaryMode() => pendingMode = ResourceStrings.Get(1651107807);

    private void SetComposer(string? value) => composer = value ?? string.Empty;

    private async Task SetApplyPlaybookAsync(string? playbookId)
    {
        // The id kept is the one FindItem returns, so the catalog's match, not the raw argument,
        // is stored and applied.
        selectedApplyPlaybookId = PlaybookCatalog.FindItem(playbookId).Id;
        await SessionManager.ApplyPlaybookAsync(selectedApplyPlaybookId);
    }

    private void StoreDefaultPlaybook(AppSettings settings) => settings.DefaultPlaybookId = selectedPlaybookId;

    private async Task TogglePause()
    {
        // The flag is flipped first and the new value is passed on, so each call switches between
        // pausing and resuming.
        isPaused = !isPaused;
        await SessionManager.PauseAsync(isPaused);
    }

    private void ClearExchanges() => SessionManager.ClearExchanges();

    private void DismissBlockingNotice() => blockingNoticeDismissed = true;

    private void DismissAudioWarning() => GetController().DismissAudioWarning();

    private void DismissModelWarning() => GetController().DismissModelWarning();

    private void ShowFullTranscript() => showFullTranscript = true;

    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // Marks both lists to be scrolled on the next render so that new entries come into view.
        scrollExchangesPending = true;
        scrollTranscriptPending = true;
        // The task is discarded because an event handler cannot await. InvokeAsync moves the
        // re-render onto the component's dispatcher.
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnDeviceCommand(DeviceCommand command) => _ = InvokeAsync(() => HandleDeviceCommandAsync(command));

    private void CaptureExchangeList(ElementReference element) => exchangeListElement = element;

    private void CaptureTranscript(ElementReference element) => transcriptElement = element;
}
