/*
 * Tests the jobs the settings page starts from its tab controls. Open renders SettingsPage once;
 * Tab renders one of its private Render…Tab fragments through bUnit on each call, so every read
 * shows the page's current state. Clicks and changes run the page's own handlers, and the results
 * are read back from settings.json through ReadFile, from the stores or from the capture and chat
 * services.
 */
using System.Text.Json.Nodes;
using AngleSharp.Dom;
using Bunit;
using Bunit.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
///     The settings page's jobs started from its own tab controls: each tab fragment is rendered through bUnit beside the
///     page, whose tab container hands the fragment on under a hidden parameter name.
/// </summary>
public sealed class SettingsTests
{
    /// <summary>
    /// The name is taken from the same ResourceStrings entry the program uses, so the test reads
    /// the key the page saved.
    /// </summary>
    private static readonly string ChatKeyName = ResourceStrings.Get(1651076003);

    [Fact]
    public async Task ChatKeyIsSavedAndRemovedThroughTheAiTab()
    {
        await using var host = await TestHost.StartAsync();
        await using var context = host.CreateRenderer();
        var page = Open(context);

        await Tab(context, page, "Chat").Find("input[type=password]").InputAsync(new ChangeEventArgs { Value = "sk-test" });
        await Button(Tab(context, page, "Chat"), "Save key").ClickAsync(new());
        Assert.Equal("sk-test", await host.Get<IKeyStore>().ReadAsync(ChatKeyName));
        // Tab is rendered again after the click, so its markup shows the saved state.
        Assert.Contains("A chat key is saved.", Tab(context, page, "Chat").Markup);

        await Button(Tab(context, page, "Chat"), "Remove key").ClickAsync(new());
        Assert.False(await host.Get<IKeyStore>().ExistsAsync(ChatKeyName));
    }

    [Fact]
    public async Task ToggleIsSavedToTheSettingsFile()
    {
        await using var host = await TestHost.StartAsync();
        await using var context = host.CreateRenderer();
        var page = Open(context);

        // The toggle is found by its title; one click stores false, so capture starts on.
        await Toggle(Tab(context, page, "Audio"), "Capture the microphone").ClickAsync(new());

        Assert.False(ReadFile(host)["Audio"]!["CaptureMicrophone"]!.GetValue<bool>());
        // Reloading the store from the file shows the change was written to disk, not only held in
        // memory.
        await host.Get<ISettingsStore>().LoadAsync();
        Assert.False(host.Get<ISettingsStore>().Current.Audio.CaptureMicrophone);
    }

    [Fact]
    public async Task ChosenMicrophoneBecomesTheCurrentTrack()
    {
        // Two empty files in a temporary folder serve as microphone devices, listed in
        // Devices:Microphone separated by ';'.
        var devices = Directory.CreateTempSubdirectory("settings-devices-").FullName;
        var (first, second) = (Path.Combine(devices, "first.wav"), Path.Combine(devices, "second.wav"));
        File.WriteAllBytes(first, []);
        File.WriteAllBytes(second, []);
        await using var host = await TestHost.StartAsync(("Devices:Microphone", first + ";" + second));
        await using var context = host.CreateRenderer();
        var page = Open(context);

        await Tab(context, page, "Audio").Find("select").ChangeAsync(new ChangeEventArgs { Value = second });

        Assert.Equal(second, ReadFile(host)["Audio"]!["MicrophoneId"]!.GetValue<string>());
        // Choosing a device both saves its id and switches the capture service's current track to
        // it.
        Assert.Equal(second, context.Services.GetRequiredService<IAudioCaptureService>().GetCurrentTrack()!.Id);
        // The option label is the device file name without its extension.
        Assert.Equal("second", Tab(context, page, "Audio").Find("option[selected]").TextContent);
        Directory.Delete(devices, true);
    }

    [Fact]
    public async Task RecordingSwitchOverridesTheLiveRecordingState()
    {
        await using var host = await TestHost.StartAsync();
        await using var context = host.CreateRenderer();
        var page = Open(context);
        var privacy = context.Services.GetRequiredService<IPrivacyStore>();
        // Recording is switched on first, so one click of the switch turns it off in both the file
        // and the live state.
        await privacy.SetRecordingAsync(true);

        await Toggle(Tab(context, page, "Privacy"), "Record speech into the transcript").ClickAsync(new());

        Assert.False(ReadFile(host)["RecordingEnabled"]!.GetValue<bool>());
        Assert.False(privacy.GetState().IsRecording());
    }

    [Fact]
    public async Task HistoryIsPurgedByRetentionThenCleared()
    {
        await using var host = await TestHost.StartAsync();
        await using var context = host.CreateRenderer();
        var history = context.Services.GetRequiredService<IHistoryStore>();
        // "old" starts 100 days ago; "recent" keeps the record's default start.
        await history.SaveAsync(new SessionRecord { Title = "old", StartedAt = DateTimeOffset.Now.AddDays(-100) });
        await history.SaveAsync(new SessionRecord { Title = "recent" });
        var page = Open(context);
        // The Session tab loads the count asynchronously, so the test waits until it shows both
        // records.
        await TestHost.WaitAsync(() => Tab(context, page, "Session").Markup.Contains("2 saved sessions"));

        await Button(Tab(context, page, "Session"), "Remove sessions older than 90 days").ClickAsync(new());
        Assert.Equal("recent", Assert.Single(await history.ListAsync()).Title);
        // The 90-day purge removes only "old", and the tab shows the new count.
        Assert.Contains("1 saved sessions", Tab(context, page, "Session").Markup);

        await Button(Tab(context, page, "Session"), "Delete all sessions").ClickAsync(new());
        Assert.Empty(await history.ListAsync());
    }

    [Fact]
    public async Task ModelNameIsTrimmedBlankIgnoredAndResetRestoresDefaults()
    {
        await using var host = await TestHost.StartAsync();
        await using var context = host.CreateRenderer();
        var page = Open(context);

        await Tab(context, page, "Chat").Find("input[type=text]").ChangeAsync(new ChangeEventArgs { Value = "  local-model " });
        // A blank name is ignored, so the trimmed "local-model" saved by the first change stays.
        await Tab(context, page, "Chat").Find("input[type=text]").ChangeAsync(new ChangeEventArgs { Value = "  " });
        Assert.Equal("local-model", ReadFile(host)["Ai"]!["Model"]!.GetValue<string>());

        await Button(Tab(context, page, "Data"), "Reset all settings").ClickAsync(new());
        // Resetting writes the defaults of a new AppSettings back to the file.
        Assert.Equal(new AppSettings().Ai.Model, ReadFile(host)["Ai"]!["Model"]!.GetValue<string>());
    }

    [Fact]
    public async Task ReloadReadsTheFileChangedOnDisk()
    {
        await using var host = await TestHost.StartAsync();
        await using var context = host.CreateRenderer();
        var page = Open(context);
        // Toggling writes settings.json, so the file exists before the test edits it on disk.
        await Toggle(Tab(context, page, "Appearance"), "Compact navigation").ClickAsync(new());
        var file = ReadFile(host);
        file["Ai"]!["Model"] = "edited-on-disk";
        File.WriteAllText(Path.Combine(host.DataDirectory, "settings.json"), file.ToJsonString());

        await Button(Tab(context, page, "Data"), "Reload settings from disk").ClickAsync(new());

        Assert.Equal("edited-on-disk", context.Services.GetRequiredService<ISettingsStore>().Current.Ai.Model);
        // The Chat tab rendered afresh shows the reloaded model in its text input.
        Assert.Equal("edited-on-disk", Tab(context, page, "Chat").Find("input[type=text]").GetAttribute("value"));
    }

    [Fact]
    public async Task OfflineModelChoiceSavesModelAndLanguage()
    {
        await using var host = await TestHost.StartAsync();
        await using var context = host.CreateRenderer();
        var page = Open(context);

        await Tab(context, page, "Transcription").Find("select").ChangeAsync(new ChangeEventArgs { Value = "de-small" });

        var transcription = ReadFile(host)["Transcription"]!;
        Assert.Equal("de-small", transcription["VoskModelId"]!.GetValue<string>());
        // Choosing the "de-small" offline model also sets the transcription language to "de".
        Assert.Equal("de", transcription["Language"]!.GetValue<string>());
    }

    [Fact]
    public async Task ChatTestShowsTheStandInAnswer()
    {
        await using var host = await TestHost.StartAsync();
        await using var context = host.CreateRenderer();
        var page = Open(context);

        await Button(Tab(context, page, "Chat"), "Test chat").ClickAsync(new());

        Assert.Contains("OK: Stand-in answer to: Reply with OK.", Tab(context, page, "Chat").Markup);
    }

    [Fact]
    public async Task ChatFailuresCarryTheServerOrNetworkError()
    {
        await using var host = await TestHost.StartAsync();
        await using var context = host.CreateRenderer();
        var page = Open(context);
        var settings = context.Services.GetRequiredService<ISettingsStore>();
        var chat = context.Services.GetRequiredService<IChatClient>();

        // A request holding only a system message is refused by the host's chat server with 400,
        // and the exception message carries its reason.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => chat.SendMessagesAsync([new ChatMessage("system", "Be brief.")]));
        Assert.Equal("Chat request failed with HTTP 400 (BadRequest): no user message", refused.Message);

        await settings.UpdateAsync(current => current.Ai.BaseUrl = host.ServerUrl + "/missing");
        // ElapsedMs is zeroed so the record comparison ignores timing.
        Assert.Equal(new ChatResult(false, "Chat request failed with HTTP 404 (NotFound).", 0), await chat.TestAsync() with { ElapsedMs = 0 });

        // Nothing is expected to listen on loopback port 1, so the test fails on the network and
        // the tab shows "Failed: ".
        await settings.UpdateAsync(current => current.Ai.BaseUrl = "http://127.0.0.1:1/v1");
        await Button(Tab(context, page, "Chat"), "Test chat").ClickAsync(new());
        Assert.Contains("Failed: ", Tab(context, page, "Chat").Markup);
    }

    /// <summary>
    /// Binds the page's private instance method Render{name}Tab as a RenderFragment and renders it
    /// as its own component.
    /// </summary>
    private static IRenderedComponent<ContainerFragment> Tab(BunitContext context, SettingsPage page, string name) =>
        context.Render((RenderFragment)Delegate.CreateDelegate(typeof(RenderFragment), page, "Render" + name + "Tab"));

    /// <summary>
    /// Matches the exact button text and throws if there is not exactly one such button.
    /// </summary>
    private static IElement Button(IRenderedComponent<ContainerFragment> tab, string text) =>
        tab.FindAll("button").Single(button => button.TextContent == text);

    private static IElement Toggle(IRenderedComponent<ContainerFragment> tab, string label) => tab.Find($"button[title='{label}']");

    private static JsonNode ReadFile(TestHost host) => JsonNode.Parse(File.ReadAllText(Path.Combine(host.DataDirectory, "settings.json")))!;

    /// <summary>The page rendered with the program's services; PageTitle is stubbed because its parameter name is a hidden string.</summary>
    private static SettingsPage Open(BunitContext context)
    {
        context.ComponentFactories.AddStub<PageTitle>();
        return context.Render<SettingsPage>().Instance;
    }
}
