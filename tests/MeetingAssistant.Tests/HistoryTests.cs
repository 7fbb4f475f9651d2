using System.Reflection;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
///     The session history through HistoryStore as the host joins it, the home page (rendered) and the sessions
///     page, which passes a hidden name to PageTitle: it is created with its [Inject] properties set and its
///     handlers are invoked, none of which calls StateHasChanged.
/// </summary>
public sealed class HistoryTests
{
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static;

    [Fact]
    public async Task HomePage_CountsEverySavedSession_AndListsTheFourNewest()
    {
        await using var host = await TestHost.StartAsync();
        for (var day = 1; day <= 5; day++)
        {
            await host.Get<IRequestSender>().SaveAsync(Record("Session " + day, "Coding", -day, "one two three"));
        }
        await using var renderer = host.CreateRenderer();

        var home = renderer.Render<HomePage>();

        home.WaitForAssertion(() => Assert.Equal(["5", "5m 00s", "15", "5"], home.FindAll(".home-v2-stat-value").Select(value => value.TextContent)));
        var runs = home.FindAll("a.home-v2-recent-run");
        Assert.Equal(["Session 1", "Session 2", "Session 3", "Session 4"], runs.Select(run => run.QuerySelector(".home-v2-recent-title")!.TextContent));
        Assert.StartsWith("/sessions/", runs[0].GetAttribute("href"));
        Assert.Contains("Coding · 1 cues · 3 words", runs[0].TextContent);
    }

    [Fact]
    public async Task SessionsPage_ListsNewestFirst_AndTheFilterNarrowsByTitleOrPlaybook()
    {
        await using var host = await TestHost.StartAsync();
        var store = host.Get<IRequestSender>();
        await store.SaveAsync(Record("Standup", "General", -2, "hello there"));
        await store.SaveAsync(Record("Design review", "System Design", -1, "caching layer"));
        await using var renderer = host.CreateRenderer();
        var page = Page(renderer.Services);

        await Call(page, "OnParametersSetAsync");
        Call(page, "SetFilterValue", "sYSTEM");

        Assert.Equal(["Design review", "Standup"], Get<IReadOnlyList<CacheEntryKey>>(page, "sessions").Select(entry => entry.Title));
        Assert.Equal(4, Get<int>(page, "TotalCount"));
        Assert.Equal(["Design review"], Get<IEnumerable<CacheEntryKey>>(page, "FilteredSessions").Select(entry => entry.Title));
    }

    [Fact]
    public async Task SessionsPage_CopiesTheTranscriptAndAnswers_ThenDeletes_AndClearEmptiesTheHistory()
    {
        await using var host = await TestHost.StartAsync();
        var store = host.Get<IRequestSender>();
        var record = Record("Interview", "Behavioral", 0, "tell me about yourself");
        await store.SaveAsync(record);
        await store.SaveAsync(Record("Other", "General", 0, "later"));
        await using var renderer = host.CreateRenderer();
        var page = Page(renderer.Services);
        page.Id = record.Id;

        await Call(page, "OnParametersSetAsync");
        await Call(page, "HandleCopyAsync");

        var text = (string)renderer.JSInterop.Invocations["coderCue.copyText"].Single().Arguments[0]!;
        Assert.Contains($"[{record.Transcript[0].Timestamp:HH:mm:ss}] SystemAudio: tell me about yourself", text);
        Assert.Contains("Answer: what to say\nSay it well.", text.ReplaceLineEndings("\n"));

        await Call(page, "HandleDeleteAsync");

        Assert.Null(await store.GetAsync(record.Id));
        Assert.EndsWith("/sessions", renderer.Services.GetRequiredService<NavigationManager>().Uri);
        await store.ClearAsync();
        Assert.Empty(await store.ListAsync());
    }

    [Fact]
    public async Task Purge_RemovesOnlySessionsOlderThanTheRetention()
    {
        await using var host = await TestHost.StartAsync();
        var store = host.Get<IRequestSender>();
        foreach (var day in new[] { 0, -29, -31, -400 })
        {
            await store.SaveAsync(Record("Day " + day, "General", day, "words"));
        }

        Assert.Equal(2, await store.ReadCountAsync(30));
        Assert.Equal(["Day 0", "Day -29"], (await store.ListAsync()).Select(entry => entry.Title));
    }

    private static ExchangeRecord Record(string title, string playbook, int days, string words)
    {
        var started = DateTimeOffset.Now.AddDays(days);
        return new ExchangeRecord
        {
            Title = title,
            PlaybookName = playbook,
            StartedAt = started,
            EndedAt = started.AddMinutes(1),
            Transcript = [new TranscriptSegment { Speaker = SpeakerRole.SystemAudio, Text = words, Timestamp = started }],
            Exchanges = [new Exchange { Label = "Answer", Question = "what to say", Answer = "Say it well." }],
        };
    }

    private static SessionsPage Page(IServiceProvider services)
    {
        var page = new SessionsPage();
        foreach (var property in typeof(SessionsPage).GetProperties(Private).Where(property => property.IsDefined(typeof(InjectAttribute))))
        {
            property.SetValue(page, services.GetRequiredService(property.PropertyType));
        }
        return page;
    }

    private static async Task Call(SessionsPage page, string name) => await (Task)typeof(SessionsPage).GetMethod(name, Private)!.Invoke(page, null)!;

    private static void Call(SessionsPage page, string name, string value) => typeof(SessionsPage).GetMethod(name, Private)!.Invoke(page, [value]);

    private static T Get<T>(SessionsPage page, string name) =>
        (T)(typeof(SessionsPage).GetField(name, Private)?.GetValue(page) ?? typeof(SessionsPage).GetProperty(name, Private)!.GetValue(page)!);
}
