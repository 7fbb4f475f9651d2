/*
 * Seeds the history store with records from Record, then checks HomePage and SessionsPage rendered
 * with bUnit over the program's services, or calls the store directly for the purge. Each test
 * starts its own TestHost, so no saved session leaks from one test into another. SessionsPage
 * handlers are invoked by name through Private, and Render waits for isLoading to turn false
 * first, so every handler sees the loaded list.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
///     The session history through HistoryStore as the host joins it, the home page and the sessions page, both
///     rendered with the program's services and driven through their own handlers.
/// </summary>
public sealed class HistoryTests
{
    [Fact]
    public async Task HomePage_CountsEverySavedSession_AndListsTheFourNewest()
    {
        await using var host = await TestHost.StartAsync();
        // Session N starts N days ago, so Session 1 is the newest. Each record lasts one minute
        // and holds three words and one exchange, which gives 5 sessions, 5m 00s in total and 15
        // words.
        for (var day = 1; day <= 5; day++)
        {
            await host.Get<IHistoryStore>().SaveAsync(Record("Session " + day, "Coding", -day, "one two three"));
        }
        await using var renderer = host.CreateRenderer();

        var home = renderer.Render<HomePage>();

        // The page loads its stats asynchronously, so the assertion is retried until the rendered
        // values match.
        home.WaitForAssertion(() => Assert.Equal(["5", "5m 00s", "15", "5"], home.FindAll(".home-v2-stat-value").Select(value => value.TextContent)));
        var runs = home.FindAll("a.home-v2-recent-run");
        // Only four runs are listed, newest first, so Session 5, started five days ago, is left
        // out.
        Assert.Equal(["Session 1", "Session 2", "Session 3", "Session 4"], runs.Select(run => run.QuerySelector(".home-v2-recent-title")!.TextContent));
        Assert.StartsWith("/sessions/", runs[0].GetAttribute("href"));
        // The recent-run line joins the playbook name, the exchange count and the word count of
        // the first run.
        Assert.Contains("Coding · 1 cues · 3 words", runs[0].TextContent);
    }

    [Fact]
    public async Task SessionsPage_ListsNewestFirst_AndTheFilterNarrowsByTitleOrPlaybook()
    {
        await using var host = await TestHost.StartAsync();
        var store = host.Get<IHistoryStore>();
        await store.SaveAsync(Record("Standup", "General", -2, "hello there"));
        await store.SaveAsync(Record("Design review", "System Design", -1, "caching layer"));
        await using var renderer = host.CreateRenderer();
        // A null Id renders the list view rather than one session.
        var page = Render(renderer, null);

        // "sYSTEM" matches the playbook name "System Design" whatever the case; neither title
        // contains it, so the playbook alone decides the match.
        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "SetFilterValue", "sYSTEM"));

        // The unfiltered list keeps newest first: Design review started one day ago and Standup
        // two.
        Assert.Equal(["Design review", "Standup"], Private.Get<IReadOnlyList<SessionSummary>>(page.Instance, "sessions").Select(entry => entry.Title));
        // The word total covers every loaded session, not only the filtered ones: 2 + 2 = 4.
        Assert.Equal(4, Private.Get<int>(page.Instance, "TotalWordCount"));
        Assert.Equal(["Design review"], Private.Get<IEnumerable<SessionSummary>>(page.Instance, "FilteredSessions").Select(entry => entry.Title));
    }

    [Fact]
    public async Task SessionsPage_CopiesTheTranscriptAndAnswers_ThenDeletes_AndClearEmptiesTheHistory()
    {
        await using var host = await TestHost.StartAsync();
        var store = host.Get<IHistoryStore>();
        var record = Record("Interview", "Behavioral", 0, "tell me about yourself");
        await store.SaveAsync(record);
        await store.SaveAsync(Record("Other", "General", 0, "later"));
        await using var renderer = host.CreateRenderer();
        // Passing the record's Id opens that session, so the copy and delete handlers act on it.
        var page = Render(renderer, record.Id);

        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "HandleCopyAsync"));

        // The copy goes out through the JS interop call coderCue.copyText, and its first argument
        // is the whole text.
        var text = (string)renderer.JSInterop.Invocations["coderCue.copyText"].Single().Arguments[0]!;
        // Each transcript line is written as [HH:mm:ss] speaker: text, using the segment's own
        // timestamp.
        Assert.Contains($"[{record.Transcript[0].Timestamp:HH:mm:ss}] SystemAudio: tell me about yourself", text);
        // Line endings are normalised so the check holds whatever newline the copy text uses.
        Assert.Contains("Answer: what to say\nSay it well.", text.ReplaceLineEndings("\n"));

        await page.InvokeAsync(() => Private.CallAsync(page.Instance, "HandleDeleteAsync"));

        Assert.Null(await store.GetAsync(record.Id));
        // After the delete, the page navigates back to the sessions list.
        Assert.EndsWith("/sessions", renderer.Services.GetRequiredService<NavigationManager>().Uri);
        var list = Render(renderer, null);
        // Clearing from the list view also removes "Other", so the store ends up empty.
        await list.InvokeAsync(() => Private.CallAsync(list.Instance, "HandleClearAsync"));
        Assert.Empty(await store.ListAsync());
    }

    [Fact]
    public async Task Purge_RemovesOnlySessionsOlderThanTheRetention()
    {
        await using var host = await TestHost.StartAsync();
        var store = host.Get<IHistoryStore>();
        // With a 30-day retention, the records at -31 and -400 days are removed, and those at 0
        // and -29 are kept.
        foreach (var day in new[] { 0, -29, -31, -400 })
        {
            await store.SaveAsync(Record("Day " + day, "General", day, "words"));
        }

        Assert.Equal(2, await store.PurgeAsync(30));
        // The sessions that remain are listed newest first.
        Assert.Equal(["Day 0", "Day -29"], (await store.ListAsync()).Select(entry => entry.Title));
    }

    /// <summary>
    /// Builds a one-minute record starting days from now (negative means in the past), with one
    /// system-audio segment holding words and one "Answer" exchange.
    /// </summary>
    private static SessionRecord Record(string title, string playbook, int days, string words)
    {
        var started = DateTimeOffset.Now.AddDays(days);
        return new SessionRecord
        {
            Title = title,
            PlaybookName = playbook,
            StartedAt = started,
            EndedAt = started.AddMinutes(1),
            Transcript = [new TranscriptSegment { Speaker = SpeakerRole.SystemAudio, Text = words, Timestamp = started }],
            Exchanges = [new Exchange { Label = "Answer", Question = "what to say", Answer = "Say it well." }],
        };
    }

    /// <summary>The page rendered with the program's services; PageTitle is stubbed because its parameter name is a hidden string.</summary>
    private static IRenderedComponent<SessionsPage> Render(BunitContext renderer, string? id)
    {
        renderer.ComponentFactories.AddStub<PageTitle>();
        var page = renderer.Render<SessionsPage>(parameters => parameters.Add(p => p.Id, id));
        // Handlers run only after loading finishes; before that the sessions field would not yet
        // hold the store's records.
        page.WaitForAssertion(() => Assert.False(Private.Get<bool>(page.Instance, "isLoading")));
        return page;
    }
}
