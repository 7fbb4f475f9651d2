/*
 * Drives PlaybookListPage through its buttons and checks the results in IPlaybookCatalog, in
 * settings and, for persistence, in a new PresetStore that reads the saved playbooks back. The
 * second test saves playbooks straight into the catalog to check the ordering, the defaults given
 * to blank fields and the fallback lookup.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;

public class PlaybookTests
{
    [Fact]
    public async Task UserBuildsEditsDefaultsAndDeletesPlaybooksThatSurviveARestart()
    {
        await using var host = await TestHost.StartAsync();
        await using var context = host.CreateRenderer();
        var page = context.Render<PlaybookListPage>();
        var catalog = context.Services.GetService<IPlaybookCatalog>()!;
        var settings = context.Services.GetService<ISettingsStore>()!;
        // Waits until a button whose text contains the given words is rendered, then returns the
        // first one that matches.
        AngleSharp.Dom.IElement Button(string text)
        {
            AngleSharp.Dom.IElement? found = null;
            page.WaitForAssertion(() => found = page.FindAll("button").First(button => button.TextContent.Contains(text)));
            return found!;
        }

        // Pick a built-in and make it the default, then restore General.
        Button("System design").Click();
        // "System design" is the built-in with id "systems", so making it the default stores that
        // id.
        await Button("Set as default").ClickAsync(new());
        Assert.Equal("systems", settings.GetSettings().DefaultPlaybookId);
        Assert.Contains("Default playbook", page.Markup);
        await Button("Restore default").ClickAsync(new());
        // Restoring the default sets it back to the General playbook id.
        Assert.Equal(PlaybookRegistry.GeneralId, settings.GetSettings().DefaultPlaybookId);

        // Build a new one with a quick action.
        Button("Build a custom playbook").Click();
        // A new playbook form opens with the name "New playbook" already filled in.
        Assert.Equal("New playbook", page.Find("#playbook-name").GetAttribute("value"));
        page.Find("#playbook-name").Change("Standup");
        page.Find("#playbook-prompt").Change("Summarise blockers.");
        // The added highlight field is the quick-action row whose label and prompt inputs are
        // filled in next.
        Button("Add highlight field").Click();
        page.Find("input.quick-label").Change("Blockers");
        page.Find("input.quick-prompt").Change("List the blockers.");
        await Button("Save playbook").ClickAsync(new());
        var built = catalog.GetItems().Single(playbook => playbook.Name == "Standup");
        Assert.False(built.IsBuiltIn);
        Assert.Equal("List the blockers.", Assert.Single(built.QuickActions).Prompt);

        // Duplicate a built-in, then edit the custom one and delete it.
        Button("Coding interview").Click();
        Button("Duplicate").Click();
        await Button("Save playbook").ClickAsync(new());
        // Duplicating adds " (copy)" to the name and keeps the source's system prompt.
        var copy = catalog.GetItems().Single(playbook => playbook.Name == "Coding interview (copy)");
        Assert.Equal(catalog.FindItem("coding").SystemPrompt, copy.SystemPrompt);
        // The saved copy stays selected, so Edit opens it.
        Button("Edit").Click();
        page.Find("#playbook-tagline").Change("Mine");
        await Button("Save playbook").ClickAsync(new());
        Assert.Equal("Mine", catalog.FindItem(copy.Id).Tagline);
        Button("Edit").Click();
        await Button("Delete custom playbook").ClickAsync(new());
        // Looking up the deleted id falls back to the General playbook.
        Assert.Equal(PlaybookRegistry.GeneralId, catalog.FindItem(copy.Id).Id);

        // A restart reads the custom playbooks back.
        await TestHost.WaitAsync(() =>
        {
            var restarted = new PresetStore(context.Services.GetService<Microsoft.Extensions.Logging.ILogger<PresetStore>>()!);
            restarted.RefreshAsync().Wait();
            return restarted.GetItems().Where(playbook => !playbook.IsBuiltIn).Select(playbook => playbook.Name).SequenceEqual(["Standup"]);
        });
    }

    [Fact]
    public async Task CatalogKeepsBuiltInsFirstAndFallsBackToGeneral()
    {
        await using var host = await TestHost.StartAsync();
        var catalog = host.Get<IPlaybookCatalog>();
        // Blank id and name are replaced: the id gets a "custom-" prefix and the name becomes
        // "Untitled playbook"; null quick actions become an empty list.
        await catalog.SaveItemAsync(new PersonaPreset(" ", "  ", "", "", "", SessionCategory.Coding, "p", null!));
        await catalog.SaveItemAsync(BuiltInPresets.BuiltInProfiles[1] with { Name = "Shadow" });

        var items = catalog.GetItems();
        // Built-ins stay first and keep their order and ids, even after saving a built-in under
        // another name.
        Assert.Equal(BuiltInPresets.BuiltInProfiles.Select(playbook => playbook.Id), items.Take(BuiltInPresets.BuiltInProfiles.Count).Select(playbook => playbook.Id));
        var custom = items.Skip(BuiltInPresets.BuiltInProfiles.Count).First();
        Assert.StartsWith("custom-", custom.Id);
        Assert.Equal("Untitled playbook", custom.Name);
        Assert.Empty(custom.QuickActions);
        Assert.Equal(PlaybookRegistry.GeneralId, catalog.FindItem("no-such-id").Id);
        Assert.Equal(PlaybookRegistry.GeneralId, catalog.FindItem(null).Id);
        // Id lookup ignores case.
        Assert.Equal("Coding interview", catalog.FindItem("CODING").Name);
    }
}
