/*
 * These tests check that the live session page, the navigation menu, the answer row and the full
 * web host each reach the program's own services. Each test starts a TestHost, whose stub server
 * and fresh data folder back those services. Components render in a bUnit context built from the
 * same registrations. Private handlers and fields are reached by reflection through Private, so
 * each step runs as the component's own controls would run it.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

/// <summary>What joins the live session: recording state, context from Sources, device commands, the menu and Markdown answers.</summary>
public class SurroundingsTests
{
    [Fact]
    public async Task LivePageRecordingToggleContextRefreshAndDeviceCommandsReachTheSession()
    {
        await using var host = await TestHost.StartAsync();
        // The context is fed a spoken WAV made by host.Speak, so capture produces real segments.
        await using var context = await LiveSessionTests.LiveContextAsync(host, host.Speak("we should talk about the budget for next year", "budget"));
        var services = context.Services;
        var catalog = services.GetRequiredService<IPlaybookCatalog>();
        // The preset is saved before the page renders so the page's load can find it, and it is
        // selected by its id further down.
        await catalog.SaveItemAsync(new PersonaPreset("blank", "Blank", "", "", "💬", SessionCategory.Utility, "", [], ResponseTarget.Never));
        var notes = Path.Combine(host.DataDirectory, "budget.txt");
        await File.WriteAllTextAsync(notes, "Budget is 42k");
        var page = context.Render<LiveSessionPage>();
        // Selecting a playbook and starting the session only make sense once the page has finished
        // loading.
        page.WaitForAssertion(() => Assert.False(Private.Get<bool>(page.Instance, "isLoading")));
        var session = services.GetRequiredService<VoiceSession>();
        Private.Set(page.Instance, "selectedPlaybookId", "blank");
        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "StartSessionAsync"));

        // Recording off from the page: saved, and the privacy state follows; segments are then skipped.
        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "ToggleRecordingAsync"));
        Assert.False(services.GetRequiredService<ISettingsStore>().GetCurrent().RecordingEnabled);
        Assert.False(services.GetRequiredService<IPrivacyStore>().GetState().IsRecording());
        // WaitAsync polls every 100 ms for up to 600 tries. A rising skipped count shows that
        // audio kept arriving while recording was off, which is why the empty transcript means
        // anything.
        await TestHost.WaitAsync(() => session.GetController().GetSkippedSegmentCount() > 0);
        Assert.Empty(session.GetController().GetActiveRecord()!.Transcript);

        // A document imported after the start reaches the next request once the device asks for a context refresh,
        // unless the settings keep the Sources documents out.
        await services.GetRequiredService<MemoryRepository>().ImportSourceAsync(notes);
        services.GetRequiredService<ContentSource>().Invalidate();
        // The false pass runs first. Each pass sets the flag, raises Refresh, waits for the
        // refresh to end and then asks, so each answer reflects that pass's setting.
        foreach (var useSources in new[] { false, true })
        {
            await services.GetRequiredService<ISettingsStore>().UpdateAsync(s => s.Ai.UseSources = useSources);
            ((StubDeviceMonitor)services.GetRequiredService<IDeviceMonitor>()).Raise(DeviceCommand.Refresh);
            await TestHost.WaitAsync(() => !Private.Get<bool>(page.Instance, "isRefreshingProfile"));
            await page.InvokeAsync(() => session.SendAsync("What is the budget?", "Ask", false));
            // The flag is compared with whether the note's text appears. With false the answer
            // must lack "Budget is 42k", and with true it must contain it.
            Assert.Equal(useSources, session.GetController().GetActiveRecord()!.Exchanges.Last().Answer.Contains("Budget is 42k"));
        }
        await session.StopAsync();
    }

    [Fact]
    public async Task MenuShowsChatKeyAndRecordingState()
    {
        await using var host = await TestHost.StartAsync();
        await using var context = host.CreateRenderer();
        var menu = context.Render<NavigationMenu>();
        // A fresh data folder holds no stored key, so the menu starts disconnected.
        Assert.False(Private.Get<bool>(menu.Instance, "_isConnected"));

        await context.Services.GetRequiredService<IKeyStore>().WriteAsync(ResourceStrings.Get(1651076003), "key");
        await context.Services.GetRequiredService<ISettingsStore>().UpdateAsync(settings => settings.Ai.Model = "model-x");
        // The menu updates after the stores change, not within the calls themselves, so the test
        // polls for the new state.
        menu.WaitForAssertion(() => Assert.True(Private.Get<bool>(menu.Instance, "_isConnected")));
        Assert.Contains("model-x", menu.Markup);

        // The lambda counts again on each call, so it sees the markup after every change.
        var banners = () => menu.FindComponents<ParameterBanner>().Count;
        Assert.Equal(2, banners());
        // This runs on the renderer's dispatcher so the menu re-renders before the count is taken.
        await menu.InvokeAsync(() => context.Services.GetRequiredService<IPrivacyStore>().SetRecordingAsync(false));
        Assert.Equal(1, banners());
    }

    [Fact]
    public async Task AnswerWithMarkdownRendersAsBlocks()
    {
        await using var host = await TestHost.StartAsync();
        await using var context = host.CreateRenderer();
        // The answer holds one block of each kind in a known order, plus raw "<b>" and "<" to
        // check escaping.
        var exchange = new Exchange { Label = "Ask", Question = "q", Answer = "# Plan\n\n- **bold** and `code`\n2. second <b>\n\n> quoted\n\n---\n```cs\nvar x = 1 < 2;\n```\ntext *it*" };
        var row = context.Render<ExchangeRow>(parameters => parameters.Add(p => p.Exchange, exchange));

        var blocks = row.FindComponent<MarkdownView>().Instance;
        Assert.Equal([BlockKind.Heading, BlockKind.Bullet, BlockKind.Numbered, BlockKind.Quote, BlockKind.Divider, BlockKind.Code, BlockKind.Paragraph],
            Private.Get<IReadOnlyList<MarkdownBlock>>(blocks, "Blocks").Select(block => block.Kind));
        var parsed = Private.Get<IReadOnlyList<MarkdownBlock>>(blocks, "Blocks");
        Assert.Equal("<strong>bold</strong> and <code>code</code>", MarkdownView.RenderInline(parsed[1]));
        Assert.Equal("second &lt;b&gt;", MarkdownView.RenderInline(parsed[2]));
        Assert.Equal("2.", parsed[2].Marker);
        // The fence's language tag is kept apart from the body, and "<" inside the code is
        // escaped.
        Assert.Equal(("cs", "var x = 1 &lt; 2;"), (parsed[5].Language, MarkdownView.RenderCode(parsed[5])));
        Assert.Equal("text <em>it</em>", MarkdownView.RenderInline(parsed[6]));
    }

    [Fact]
    public async Task StartServesTheHomePage()
    {
        await using var host = await TestHost.StartAsync();
        // Port 0 lets the OS pick a free port, which app.Urls reports after StartAsync. The
        // servers point at the TestHost stub.
        var app = AppHost.Build(["--urls", "http://127.0.0.1:0", "--DataDirectory", host.DataDirectory, "--Servers:Ai", host.Settings["Servers:Ai"]!, "--Servers:Models", host.Settings["Servers:Models"]!]);
        await app.StartAsync();
        try
        {
            var html = await new HttpClient().GetStringAsync(app.Urls.First());
            Assert.Contains("home-v2-library-name\">General", html);
            Assert.Contains("home-v2-stat-label\">Sessions", html);
        }
        finally
        {
            // Disposal sits in finally so the listening host stops even when an assertion fails.
            await app.DisposeAsync();
        }
    }
}
