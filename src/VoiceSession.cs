/*
 * Runs the live session held by one SessionController. StartAsync stops any earlier capture, opens
 * a new record, picks the speech engine, loads document context and subscribes to the capture's
 * events. Each captured utterance is checked against the pause and privacy settings, transcribed,
 * and appended to the record's transcript; a matching speaker schedules a debounced auto-answer.
 * Automatic and user-sent questions both go through AskAsync, which builds chat messages from the
 * playbook prompt, the document context and the recent transcript. Transcript and exchange lists
 * change under one lock, since utterance handlers can run alongside sends.
 */
using Microsoft.Extensions.Logging;

/// <summary>
///     The live session: starts capture for a playbook, turns the capture's utterances into transcript segments
///     through the selected engine, and asks the chat client for answers — automatically when the speaker
///     matches the playbook's ResponseTarget, or when the composer or a quick action sends.
/// </summary>
public sealed class VoiceSession(
    IAudioCaptureService capture,
    SpeechEngineSelector engines,
    VoskTranscriber vosk,
    IChatClient chat,
    IPlaybookCatalog catalog,
    ISettingsStore settings,
    IHistoryStore history,
    IPrivacyStore privacy,
    IProfileSource profiles,
    ILogger<VoiceSession> logger) : IAsyncDisposable
{
    private readonly SessionController _controller = new();
    private readonly object _lock = new();
    /// <summary>
    /// Token source of the pending auto-answer wait; swapping in a new one cancels the previous
    /// wait.
    /// </summary>
    private CancellationTokenSource? _debounce;
    /// <summary>
    /// Document text appended to the system prompt. It is reset on each start and then set from the
    /// profile source or by ApplyProfileAsync.
    /// </summary>
    private string? _context;
    /// <summary>
    /// Transcript count already folded into an auto-answer question; the next auto-answer asks only
    /// about later segments.
    /// </summary>
    private int _answeredSegments;

    /// <summary>Raised when the record, transcript or exchanges change.</summary>
    public event EventHandler? StateChanged;

    /// <summary>Raised when the session starts, pauses, stops or its status changes.</summary>
    public event EventHandler? StatusChanged;

    public SessionController GetController() => _controller;

    public async Task StartAsync(string playbookId, CancellationToken cancellationToken)
    {
        // The earlier capture's handlers are removed before new ones are added, so a second start
        // does not attach them twice.
        await StopCaptureAsync().ConfigureAwait(false);
        await settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        var playbook = catalog.FindItem(playbookId);
        // The title joins the playbook name with the local start time, formatted as month, day,
        // hours and minutes.
        _controller.Begin(new SessionRecord
        {
            Title = playbook.Name + " · " + DateTimeOffset.Now.ToString("MMM d, HH:mm"),
            PlaybookId = playbook.Id,
            PlaybookName = playbook.Name,
        });
        _context = null;
        _answeredSegments = 0;
        // The engine chosen here only sets the label and model warning. Each utterance asks the
        // selector again, so a settings change during the session can switch engines while the
        // label stays.
        var engine = await engines.GetEngineAsync(cancellationToken).ConfigureAwait(false);
        _controller.EngineLabel = engine is VoskTranscriber ? "Offline (Vosk)" : "Cloud";
        // Reason is null when the model is ready, so the warning appears only for the offline
        // engine with a missing or incomplete model.
        _controller.ModelWarning = engine is VoskTranscriber && !vosk.IsModelReady(out var reason) ? reason : null;
        // IsSupported loads the Sources list synchronously when none is cached. LoadProfileAsync
        // returns null when no document fits the playbook, which leaves _context null.
        if (profiles.IsSupported())
            _context = (await profiles.LoadProfileAsync(cancellationToken).ConfigureAwait(false))?.BuildContext();
        // Subscribing before capture starts means utterances from its first moment are handled.
        capture.UtteranceCaptured += OnUtterance;
        capture.ListeningStateChanged += OnListeningStateChanged;
        await capture.StartAsync(cancellationToken).ConfigureAwait(false);
        // A capture error comes first. Otherwise a warning naming the capture's session id appears
        // only when capture is not listening.
        _controller.AudioWarning = capture.LastError ?? (capture.IsListening ? null : "No audio device is being captured: " + capture.SessionId);
        _controller.Status = ExchangeStatus.Listening;
        Notify(true);
    }

    public Task PauseAsync(bool paused)
    {
        // Only live states switch between Paused and Listening; Idle and Completed stay, though
        // listeners are still notified.
        if (_controller.Status is ExchangeStatus.Listening or ExchangeStatus.Paused or ExchangeStatus.Reconnecting)
            _controller.Status = paused ? ExchangeStatus.Paused : ExchangeStatus.Listening;
        Notify(true);
        return Task.CompletedTask;
    }

    /// <summary>Stops capture, ends the record (kept for review) and saves it to the history when PersistSessions is on.</summary>
    public async Task StopAsync()
    {
        var record = _controller.GetActiveRecord();
        // Returns when there is no record or it has already ended, so a repeated stop saves the
        // record once.
        if (record is null || record.EndedAt is not null) return;
        await StopCaptureAsync().ConfigureAwait(false);
        record.EndedAt = DateTimeOffset.Now;
        _controller.Status = ExchangeStatus.Completed;
        // The ended record stays in the controller, so the page can still show it after the stop.
        if (settings.GetCurrent().Session.PersistSessions)
            await history.SaveAsync(record).ConfigureAwait(false);
        Notify(true);
    }

    /// <summary>Ends the current session and starts a new one on the same playbook.</summary>
    public async Task ResetAsync()
    {
        // The playbook is read before StopAsync; with no record yet, the default playbook from
        // settings is used.
        var playbookId = _controller.GetActiveRecord()?.PlaybookId ?? settings.GetCurrent().DefaultPlaybookId;
        await StopAsync().ConfigureAwait(false);
        await StartAsync(playbookId, CancellationToken.None).ConfigureAwait(false);
    }

    public Task SendAsync(string text, bool addToTranscript) => SendAsync(text, "Note", addToTranscript);

    /// <summary>Asks for an answer to a composer message or a quick action; the text can go into the transcript first.</summary>
    public async Task SendAsync(string prompt, string label, bool addToTranscript)
    {
        var record = _controller.GetActiveRecord();
        if (record is null) return;
        // Typed segments are marked with the Typed speaker, so auto-answer questions skip them.
        if (addToTranscript)
            lock (_lock) record.Transcript.Add(new TranscriptSegment { Speaker = SpeakerRole.Typed, Text = prompt });
        await AskAsync(prompt, label).ConfigureAwait(false);
    }

    /// <summary>
    /// The token is not used. The context lasts until the next StartAsync, which clears it.
    /// </summary>
    public Task ApplyProfileAsync(string context, CancellationToken cancellationToken)
    {
        _context = context;
        Notify(false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Later answers use the new playbook's prompt, and ShouldAnswer reads its AutoRespondOn.
    /// </summary>
    public Task ApplyPlaybookAsync(string playbookId)
    {
        if (_controller.GetActiveRecord() is { } record)
        {
            var playbook = catalog.FindItem(playbookId);
            record.PlaybookId = playbook.Id;
            record.PlaybookName = playbook.Name;
            Notify(true);
        }
        return Task.CompletedTask;
    }

    public void ClearExchanges()
    {
        lock (_lock) _controller.GetActiveRecord()?.Exchanges.Clear();
        Notify(false);
    }

    /// <summary>
    /// An event handler that returns void. Failures inside the try are logged and stored as the
    /// source's LastError rather than thrown.
    /// </summary>
    private async void OnUtterance(object? sender, UtteranceEventArgs e)
    {
        var record = _controller.GetActiveRecord();
        var status = _controller.GetAudioStatus(e.Source);
        // Counted for every utterance, dropped ones included, so Captured equals Dropped plus
        // those that went on.
        status.Captured++;
        var privacySettings = settings.GetCurrent().Privacy;
        // Dropped when there is no record, the session is paused, the privacy state is not
        // recording, or that source's recording switch is off. Any source other than the
        // microphone is checked against RecordSystemAudio.
        if (record is null || _controller.Status == ExchangeStatus.Paused || !privacy.GetState().IsRecording()
            || (e.Source == AudioSource.Microphone ? !privacySettings.RecordMicrophone : !privacySettings.RecordSystemAudio))
        {
            status.Dropped++;
            _controller.SkippedSegments++;
            Notify(false);
            return;
        }

        // Pending and Queued rise before transcription; the finally lowers both on success,
        // failure and exception alike.
        status.Pending++;
        // Queued is shared by all sources and is changed with Interlocked.
        Interlocked.Increment(ref _controller.Queued);
        Notify(false);
        try
        {
            var engine = await engines.GetEngineAsync(CancellationToken.None).ConfigureAwait(false);
            var result = await engine.TranscribeAsync(e.Utterance, CancellationToken.None).ConfigureAwait(false);
            // Counts every engine return, including failed results.
            status.Processed++;
            if (!result.IsSuccess)
            {
                status.LastError = result.Error;
                // A failed result turns Listening into Reconnecting; Paused and Completed are left
                // as they are.
                _controller.Status = _controller.Status == ExchangeStatus.Listening ? ExchangeStatus.Reconnecting : _controller.Status;
            }
            else if (!string.IsNullOrWhiteSpace(result.Text))
            {
                // A result with text turns Reconnecting back into Listening. An empty or
                // whitespace-only result adds nothing and changes no status.
                if (_controller.Status == ExchangeStatus.Reconnecting) _controller.Status = ExchangeStatus.Listening;
                var speaker = e.Source == AudioSource.Microphone ? SpeakerRole.Microphone : SpeakerRole.SystemAudio;
                lock (_lock)
                    record.Transcript.Add(new TranscriptSegment { Speaker = speaker, Text = result.Text.Trim(), DurationSeconds = e.Utterance.DurationSeconds });
                // Reads AutoRespondOn from the record's current playbook, which ApplyPlaybookAsync
                // can change mid-session.
                if (ShouldAnswer(catalog.FindItem(record.PlaybookId).AutoRespondOn, speaker))
                    ScheduleAutoAnswer();
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Transcription failed.");
            status.LastError = ex.Message;
        }
        finally
        {
            status.Pending--;
            Interlocked.Decrement(ref _controller.Queued);
            Notify(false);
        }
    }

    /// <summary>
    /// With AutoRespond off, nothing is answered automatically. Interviewer answers system audio,
    /// You answers the microphone, Both answers either, and any other target answers neither.
    /// </summary>
    private bool ShouldAnswer(ResponseTarget target, SpeakerRole speaker) =>
        settings.GetCurrent().Session.AutoRespond && target switch
        {
            ResponseTarget.Interviewer => speaker == SpeakerRole.SystemAudio,
            ResponseTarget.You => speaker == SpeakerRole.Microphone,
            ResponseTarget.Both => true,
            _ => false,
        };

    /// <summary>Answers once the speech has paused for AutoRespondDebounceMs; newer speech restarts the wait.</summary>
    private async void ScheduleAutoAnswer()
    {
        var debounce = new CancellationTokenSource();
        // The new source replaces the old one, and the old one is cancelled, so only the latest
        // wait survives. For example, with 1000 ms set and three utterances 300 ms apart, one
        // question is asked 1000 ms after the third.
        Interlocked.Exchange(ref _debounce, debounce)?.Cancel();
        try
        {
            await Task.Delay(settings.GetCurrent().Session.AutoRespondDebounceMs, debounce.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        var record = _controller.GetActiveRecord();
        // The record can be gone by the end of the wait.
        if (record is null) return;
        string question;
        lock (_lock)
        {
            // Joins non-typed segments after the last answered count with spaces. With five
            // segments and a count of 3, segments four and five form the question, and a typed one
            // among them is skipped.
            question = string.Join(" ", record.Transcript.Skip(_answeredSegments).Where(segment => segment.Speaker != SpeakerRole.Typed).Select(segment => segment.Text));
            // The count moves to the full length, so skipped typed segments are not reconsidered
            // later.
            _answeredSegments = record.Transcript.Count;
        }
        // No question is asked when only typed segments were new.
        if (question.Length > 0) await AskAsync(question, "Auto").ConfigureAwait(false);
    }

    private async Task AskAsync(string question, string label)
    {
        // Both callers check for an active record before calling.
        var record = _controller.GetActiveRecord()!;
        var playbook = catalog.FindItem(record.PlaybookId);
        var exchange = new Exchange { PlaybookId = playbook.Id, Label = label, Question = question, IsPending = true };
        var current = settings.GetCurrent();
        var messages = new List<ChatMessage>
        {
            new("system", playbook.SystemPrompt + (string.IsNullOrWhiteSpace(_context) ? string.Empty : "\n\nContext from the user's documents:\n" + _context)),
        };
        lock (_lock)
        {
            // Sent only when the privacy settings allow it. It holds the last ContextTurns
            // segments, typed ones included; with 20 segments and ContextTurns 6, segments 15 to
            // 20 are sent. A typed send added to the transcript appears here as well as in the
            // final message.
            if (current.Privacy.SendTranscript && record.Transcript.Count > 0)
                messages.Add(new("user", "Transcript so far:\n" + string.Join("\n",
                    record.Transcript.TakeLast(current.Session.ContextTurns).Select(segment => segment.SpeakerLabel + ": " + segment.Text))));
            // The exchange is added as pending before the request, so the page shows it while the
            // answer is awaited.
            record.Exchanges.Add(exchange);
        }
        messages.Add(new("user", question));
        Notify(false);
        try
        {
            exchange.Answer = await chat.SendMessagesAsync(messages).ConfigureAwait(false);
            // A successful answer clears the error left by an earlier failure.
            _controller.ErrorMessage = null;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Chat request failed.");
            exchange.Error = ex.Message;
            _controller.ErrorMessage = ex.Message;
        }
        // Pending is cleared on both the success and the failure path.
        exchange.IsPending = false;
        Notify(false);
    }

    private void OnListeningStateChanged(object? sender, string state)
    {
        _controller.ListeningMode = state;
        Notify(true);
    }

    private async Task StopCaptureAsync()
    {
        // Cancelling the debounce stops a waiting auto-answer from asking after capture stops.
        _debounce?.Cancel();
        capture.UtteranceCaptured -= OnUtterance;
        capture.ListeningStateChanged -= OnListeningStateChanged;
        await capture.StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// StateChanged fires on every call; StatusChanged fires only when status is true.
    /// </summary>
    private void Notify(bool status)
    {
        StateChanged?.Invoke(this, EventArgs.Empty);
        if (status) StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    public async ValueTask DisposeAsync() => await StopCaptureAsync().ConfigureAwait(false);
}

/// <summary>The state of the live session as the live page reads it.</summary>
public sealed class SessionController
{
    /// <summary>
    /// One AudioStatus per source. Begin replaces both, so counts start at zero for each session.
    /// </summary>
    private readonly Dictionary<AudioSource, AudioStatus> _audio = new() { [AudioSource.Microphone] = new(), [AudioSource.System] = new() };
    private SessionRecord? _record;
    /// <summary>
    /// A field rather than a property, so VoiceSession can pass it by ref to Interlocked.
    /// </summary>
    internal int Queued;

    internal ExchangeStatus Status { get; set; }
    internal string? ErrorMessage { get; set; }
    internal string? AudioWarning { get; set; }
    internal string? ModelWarning { get; set; }
    internal int SkippedSegments { get; set; }

    public string EngineLabel { get; internal set; } = string.Empty;

    /// <summary>The capture's latest listening state.</summary>
    public string ListeningMode { get; internal set; } = string.Empty;

    public string StatusLabel => Status switch
    {
        ExchangeStatus.Listening => "Listening",
        ExchangeStatus.Paused => "Paused",
        ExchangeStatus.Reconnecting => "Transcription failing, retrying",
        ExchangeStatus.Completed => "Ended",
        _ => "Idle",
    };

    /// <summary>
    /// Status stays Idle until StartAsync sets Listening. EngineLabel and ListeningMode are not
    /// reset here.
    /// </summary>
    internal void Begin(SessionRecord record)
    {
        _record = record;
        Status = ExchangeStatus.Idle;
        ErrorMessage = AudioWarning = ModelWarning = null;
        SkippedSegments = 0;
        Queued = 0;
        _audio[AudioSource.Microphone] = new();
        _audio[AudioSource.System] = new();
    }

    public SessionRecord? GetActiveRecord() => _record;

    public ExchangeStatus GetStatus() => Status;

    public int GetQueuedCount() => Queued;

    /// <summary>
    /// Zero when there is no record.
    /// </summary>
    public int GetPendingExchangeCount() => _record?.Exchanges.Count(exchange => exchange.IsPending) ?? 0;

    public string? GetErrorMessage() => ErrorMessage;

    public string? GetAudioWarning() => AudioWarning;

    public string? GetModelWarning() => ModelWarning;

    public int GetSkippedSegmentCount() => SkippedSegments;

    /// <summary>
    /// Only Microphone and System have entries; any other key throws KeyNotFoundException.
    /// </summary>
    public AudioStatus GetAudioStatus(AudioSource source) => _audio[source];

    internal void DismissAudioWarning() => AudioWarning = null;

    internal void DismissModelWarning() => ModelWarning = null;
}

/// <summary>Utterance counts of one source: captured, transcribed, waiting, dropped, and the last engine error.</summary>
public sealed class AudioStatus
{
    /// <summary>
    /// Processed includes failed transcriptions. Pending returns to zero once every started
    /// transcription has finished.
    /// </summary>
    internal int Captured, Processed, Pending, Dropped;
    internal string? LastError;

    public int GetCapturedCount() => Captured;

    public int GetProcessedCount() => Processed;

    public int GetPendingCount() => Pending;

    public int GetDroppedCount() => Dropped;

    public string? GetLastError() => LastError;
}
