/*
 * Runs live voice sessions end to end. LiveContextAsync feeds the value from host.Speak to
 * MMDeviceEnumerator as system audio, stores a chat key and selects OpenAI transcription with a 50
 * ms auto-answer debounce. Each test then drives LiveSessionPage handlers or VoiceSession
 * directly, and checks the controller's active record, status, errors and audio warnings.
 * MMDeviceEnumerator and WasapiCapture are configured through static members, so each test must
 * set them before starting a session.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using NAudio.CoreAudioApi;

public class LiveSessionTests
{
    /// <summary>
    ///     The live page rendered with PageTitle stubbed (its parameter name is a hidden string), driven through its
    ///     own handlers: speech of the other side is transcribed and answered, then composer, quick action, pause,
    ///     stop, restart, and the stopped session is in the history.
    /// </summary>
    [Fact]
    public async Task SessionStartedFromThePageTranscribesAnswersAndIsSavedToHistory()
    {
        await using var host = await TestHost.StartAsync();
        var speech = host.Speak("what is the capital of france");
        await using var context = await LiveContextAsync(host, speech);
        // The query string is set before rendering because the page reads the playbook from it
        // while loading.
        context.Services.GetRequiredService<NavigationManager>().NavigateTo("live?playbook=interview");
        var page = context.Render<LiveSessionPage>();
        page.WaitForAssertion(() => Assert.False(Private.Get<bool>(page.Instance, "isLoading")));
        var session = context.Services.GetRequiredService<VoiceSession>();
        // The record is fetched again on each call because a restart replaces the active record
        // with a new one.
        SessionRecord Record() => session.GetController().GetActiveRecord()!;

        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "StartSessionAsync"));
        Assert.Null(Private.Get<string?>(page.Instance, "initError"));
        Assert.Equal("interview", Record().PlaybookId);
        // Starting a session from the page also saves its playbook as the default in settings.
        Assert.Equal("interview", context.Services.GetRequiredService<ISettingsStore>().GetCurrent().DefaultPlaybookId);
        // The auto answer comes only after the speech is transcribed and the debounce fires, so
        // the wait allows up to 60 seconds.
        page.WaitForAssertion(() => Assert.Contains(Record().Exchanges, exchange => exchange.Label == "Auto" && exchange.Answer.StartsWith("Stand-in answer to:")), TimeSpan.FromSeconds(60));
        // The spoken phrase must yield exactly one transcript segment, heard as system audio.
        var heard = Assert.Single(Record().Transcript);
        Assert.Equal(SpeakerRole.SystemAudio, heard.Speaker);
        Assert.NotEmpty(heard.Text);

        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "SetComposer", "Give me a follow-up"));
        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "SubmitDraftAsync"));
        Assert.Contains(Record().Exchanges, exchange => exchange.Answer.StartsWith("Stand-in answer to: Give me a follow-up"));
        // Submitted composer text is both answered and kept in the transcript as a Typed segment.
        Assert.Contains(Record().Transcript, segment => segment is { Speaker: SpeakerRole.Typed, Text: "Give me a follow-up" });

        // A failed answer shows its error until the next answer comes back.
        var settings = context.Services.GetRequiredService<ISettingsStore>();
        // Pointing the chat base URL at an unknown path makes the host answer 404, which the
        // controller keeps as its error message.
        await settings.UpdateAsync(current => current.Ai.BaseUrl = host.ServerUrl + "/missing");
        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "SetComposer", "Anything?"));
        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "SubmitDraftAsync"));
        Assert.StartsWith("Chat request failed with HTTP 404", session.GetController().GetErrorMessage());
        await settings.UpdateAsync(current => current.Ai.BaseUrl = string.Empty);
        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "SetComposer", "Anything?"));
        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "SubmitDraftAsync"));
        // Once BaseUrl is emptied again, the next submission gets an answer and the earlier error
        // is cleared.
        Assert.Null(session.GetController().GetErrorMessage());
        var action = context.Services.GetRequiredService<IPlaybookCatalog>().FindItem("interview").QuickActions[0];
        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "RunQuickActionAsync", action));
        // A quick action's exchange takes the action's label, and its answer echoes the action's
        // prompt.
        Assert.Contains(Record().Exchanges, exchange => exchange.Label == action.Label && exchange.Answer.Contains(action.Prompt));

        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "SetApplyPlaybookAsync", "CODING"));
        // "CODING" finds the coding playbook whatever the case, and the running record takes both
        // its id and its name.
        Assert.Equal(("coding", "Coding interview"), (Record().PlaybookId, Record().PlaybookName));

        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "TogglePause"));
        Assert.Equal(ExchangeStatus.Paused, session.GetController().GetStatus());
        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "StopSessionAsync"));
        Assert.Equal(ExchangeStatus.Completed, session.GetController().GetStatus());
        var stopped = Record();
        var saved = await context.Services.GetRequiredService<IHistoryStore>().GetAsync(stopped.Id);
        // Stopping saves the active record to history, with the same number of exchanges.
        Assert.Equal(stopped.Exchanges.Count, saved!.Exchanges.Count);

        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "RestartSessionAsync"));
        // A restart begins a new record with a new Id and goes straight back to listening.
        Assert.NotEqual(stopped.Id, Record().Id);
        Assert.Equal(ExchangeStatus.Listening, session.GetController().GetStatus());
        await session.StopAsync();
    }

    [Fact]
    public async Task RecordingOffAndUnmatchedSpeakersGetNoAnswer()
    {
        await using var host = await TestHost.StartAsync();
        var speech = host.Speak("tell me about yourself");
        await using var context = await LiveContextAsync(host, speech);
        var session = context.Services.GetRequiredService<VoiceSession>();
        // With recording off, audio still arrives but is dropped; a dropped count above zero shows
        // the empty transcript is not just a matter of timing.
        await context.Services.GetRequiredService<IPrivacyStore>().SetRecordingAsync(false);

        await session.StartAsync("interview", CancellationToken.None);
        var controller = session.GetController();
        await TestHost.WaitAsync(() => controller.GetAudioStatus(AudioSource.System).GetDroppedCount() > 0);
        Assert.Empty(controller.GetActiveRecord()!.Transcript);
        await session.StopAsync();

        // The note-taker playbook never answers by itself, though the speech is transcribed.
        await context.Services.GetRequiredService<IPrivacyStore>().SetRecordingAsync(true);
        await session.StartAsync("utility", CancellationToken.None);
        await TestHost.WaitAsync(() => controller.GetActiveRecord()!.Transcript.Count > 0);
        // The pause is longer than the 50 ms debounce, so an auto answer would have had time to
        // appear.
        await Task.Delay(500);
        Assert.Empty(controller.GetActiveRecord()!.Exchanges);
        await session.StopAsync();

        // A system device that fails to open is named in the warning, with or without a microphone that captures.
        var broken = Path.Combine(host.DataDirectory, "broken.wav");
        // Text saved under a .wav name cannot be opened as an audio device, so the system device
        // fails to start.
        await File.WriteAllTextAsync(broken, "not a wave file");
        MMDeviceEnumerator.RenderFiles = [broken];
        // The session runs twice: once with one working microphone and once with none.
        foreach (var microphones in new[] { new[] { speech }, [] })
        {
            MMDeviceEnumerator.CaptureFiles = microphones;
            await session.StartAsync("utility", CancellationToken.None);
            // Capture is listening only when a microphone file is present; the failed system
            // device alone does not start it.
            Assert.Equal(microphones.Length > 0, context.Services.GetRequiredService<IAudioCaptureService>().IsListening);
            Assert.StartsWith("Couldn't capture broken: ", controller.GetAudioWarning());
            await session.StopAsync();
        }
    }

    /// <summary>A renderer with the program's services, a chat key, the cloud engine, quick auto-answers and the speech as system audio.</summary>
    internal static async Task<BunitContext> LiveContextAsync(TestHost host, string systemAudio)
    {
        // These static device settings carry over from earlier tests, so each context resets them
        // before the services start capture.
        MMDeviceEnumerator.CaptureFiles = [];
        WasapiCapture.Speed = 10;
        var context = host.CreateRenderer();
        context.ComponentFactories.AddStub<PageTitle>();
        MMDeviceEnumerator.RenderFiles = [systemAudio];
        // The chat key is stored under the name the program reads from ResourceStrings, so the
        // chat client finds it.
        await context.Services.GetRequiredService<IKeyStore>().WriteAsync(ResourceStrings.Get(1651076003), "test-key");
        await context.Services.GetRequiredService<ISettingsStore>().UpdateAsync(settings =>
        {
            settings.Transcription.Provider = TranscriptionProvider.OpenAI;
            // A 50 ms debounce makes the auto answer follow the transcript almost at once.
            settings.Session.AutoRespondDebounceMs = 50;
        });
        return context;
    }
}
