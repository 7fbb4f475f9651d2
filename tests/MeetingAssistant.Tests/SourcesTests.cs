/*
 * Tests the Sources page's import, edit and delete handlers and ContentSource's document
 * selection. Each test writes files into its own temporary folder and passes their paths through
 * FilePicker:Files, so the page's import reads them. OpenPageAsync builds the page without
 * rendering, sets its services and runs its initialisation. Results are read from the page's
 * sources field, from a new MemoryRepository reading disk and from ContentSource; Dispose deletes
 * the folder.
 */
using System.IO.Compression;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

/// <summary>
///     The Sources page's own handlers over the program's services. The page passes a hidden name to PageTitle,
///     so it is not rendered: it is created with its [Inject] properties set and its handlers are invoked, none
///     of which calls StateHasChanged.
/// </summary>
public sealed class SourcesTests : IDisposable
{
    private readonly string _files = Directory.CreateTempSubdirectory("sources-files-").FullName;

    /// <summary>
    /// Deletes the temporary folder with all the files the test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_files, true);

    [Fact]
    public async Task ImportFilesAsync_ReadsEachFormat_ReportsTheBadFiles_AndKeepsThemAfterRestart()
    {
        // A minimal .docx holding only word/document.xml, with two paragraphs;
        // xml:space="preserve" keeps the space before "Friday", so the runs join as "Ship on
        // Friday".
        var docx = Path.Combine(_files, "brief.docx");
        using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
        {
            writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                         + "<w:p><w:r><w:t>Ship on</w:t></w:r><w:r><w:t xml:space=\"preserve\"> Friday</w:t></w:r></w:p><w:p><w:r><w:t>Second</w:t></w:r></w:p></w:body></w:document>");
        }

        var pdf = Path.Combine(_files, "spec.pdf");
        // Builds a one-page A4 PDF with a single line of Helvetica text.
        var builder = new PdfDocumentBuilder();
        builder.AddPage(PageSize.A4).AddText("Latency under 200 ms", 12, new PdfPoint(50, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        File.WriteAllBytes(pdf, builder.Build());
        // Sources follow the order of the files given here.
        await using var host = await StartAsync(Write("notes.txt", "Budget is 40k for Q3."), Write("agenda.md", "# Agenda\n- hiring"), docx, pdf,
            Write("broken.pdf", "not a pdf"), Write("blob.bin", "\0\u0001"));
        var page = await OpenPageAsync(host);

        await Private.CallAsync(page, "ImportFilesAsync");

        var sources = Sources(page);
        Assert.Equal(["Budget is 40k for Q3.", "# Agenda\n- hiring", "Ship on Friday\nSecond", "Latency under 200 ms"], sources.Take(4).Select(source => source.Text.Trim()));
        Assert.Equal([DocumentFormat.PlainText, DocumentFormat.Markdown, DocumentFormat.Docx, DocumentFormat.Pdf], sources.Take(4).Select(source => source.Format));
        // The token estimate uses integer division of the text length by 4: "Budget is 40k for
        // Q3." has 21 characters, so 21 / 4 = 5.
        Assert.Equal(21 / 4, sources[0].EstimatedTokens);
        Assert.All(sources.Take(4), source => Assert.Null(source.ImportError));
        // One error line per bad file, joined with Environment.NewLine.
        var errors = Private.Get<string>(page, "importError").Split(Environment.NewLine);
        Assert.Equal(2, errors.Length);
        Assert.StartsWith("broken.pdf: ", errors[0]);
        Assert.StartsWith("blob.bin: Unsupported file type", errors[1]);
        // The fifth source is broken.pdf, kept with its import error, and that error matches the
        // reported line after its file-name prefix.
        Assert.Equal(sources[4].ImportError, errors[0]["broken.pdf: ".Length..]);
        Assert.False(Private.Get<bool>(page, "isImporting"));
        Assert.True(host.Get<ContentSource>().IsSupported());

        // A new repository reads the saved sources from disk, as after a restart, and their ids,
        // texts and errors match in order.
        var reloaded = await new MemoryRepository(NullLogger<MemoryRepository>.Instance).GetSourcesAsync();
        Assert.Equal(sources.Select(source => (source.Id, source.Text, source.ImportError)), reloaded.Select(source => (source.Id, source.Text, source.ImportError)));
    }

    [Fact]
    public async Task Handlers_ToggleLinkAndDelete_AreSavedAndSeenByContentSource()
    {
        await using var host = await StartAsync(Write("notes.txt", "Budget"));
        var page = await OpenPageAsync(host);
        await Private.CallAsync(page, "ImportFilesAsync");
        var content = host.Get<ContentSource>();
        Assert.True(content.IsSupported());

        await Private.CallAsync(page, "ToggleSourceAsync", Sources(page)[0]);
        // With the only source disabled, IsSupported turns false.
        Assert.False(content.IsSupported());
        await Private.CallAsync(page, "UpdateSourcePurposeAsync", Sources(page)[0], SourcePurpose.Playbook);
        await Private.CallAsync(page, "ToggleSourcePlaybookAsync", Sources(page)[0], "coding");
        await Private.CallAsync(page, "ToggleSourcePlaybookAsync", Sources(page)[0], "interview");
        // "CODING" toggles off the earlier "coding" link whatever the case, which leaves only
        // "interview".
        await Private.CallAsync(page, "ToggleSourcePlaybookAsync", Sources(page)[0], "CODING");

        var saved = (await new MemoryRepository(NullLogger<MemoryRepository>.Instance).GetSourcesAsync()).Single();
        Assert.False(saved.Enabled);
        Assert.Equal(SourcePurpose.Playbook, saved.Purpose);
        Assert.Equal(["interview"], saved.PlaybookIds);
        await Private.CallAsync(page, "UpdateSourcePurposeAsync", Sources(page)[0], SourcePurpose.Context);
        // Switching the purpose to Context clears the playbook links.
        Assert.Empty(Sources(page)[0].PlaybookIds);
        await Private.CallAsync(page, "DeleteSourceAsync", Sources(page)[0]);
        Assert.Empty(Sources(page));
        Assert.Empty(await new MemoryRepository(NullLogger<MemoryRepository>.Instance).GetSourcesAsync());

        // With the list empty and an import running, each button that imports (the empty state's too) is disabled.
        Private.Set(page, "isImporting", true);
        var tree = new RenderTreeBuilder();
        await Private.CallAsync(page, "BuildRenderTree", tree);
        // The frame array can be larger than the frames written, so it is cut down to Count.
        var frames = tree.GetFrames().Array[..tree.GetFrames().Count];
        // Attribute frames whose value is a delegate to ImportFilesAsync mark the import buttons:
        // the header's and the empty state's.
        var imports = frames.Select((frame, index) => (frame, index)).Where(f => f.frame.AttributeValue is Delegate { Method.Name: "ImportFilesAsync" }).ToList();
        Assert.Equal(2, imports.Count);
        // Among the attribute frames after each handler, the same element carries an attribute
        // whose value is true.
        Assert.All(imports, f => Assert.Contains(frames.Skip(f.index).TakeWhile(frame => frame.FrameType == RenderTreeFrameType.Attribute), frame => true.Equals(frame.AttributeValue)));
    }

    [Fact]
    public async Task LoadProfileAsync_GivesContextDocumentsAndThoseOfTheRunningPlaybook()
    {
        await using var host = await StartAsync();
        var repository = host.Get<MemoryRepository>();
        (string Title, SourcePurpose Purpose, string[] Links)[] documents =
        [
            ("context", SourcePurpose.Context, []), ("auto", SourcePurpose.Auto, []), ("auto-coding", SourcePurpose.Auto, ["coding"]),
            ("auto-other", SourcePurpose.Auto, ["interview"]), ("playbook-coding", SourcePurpose.Playbook, ["Coding"]),
            ("playbook-other", SourcePurpose.Playbook, ["systems"]), ("playbook-unlinked", SourcePurpose.Playbook, [])
        ];
        // Seven documents cover each purpose with no links, with the running playbook, and with
        // another playbook; "Coding" tests case when matching the id.
        foreach (var (title, purpose, links) in documents)
        {
            await repository.SaveSourceAsync(new DocumentEntry { Title = title, Text = title, Purpose = purpose, PlaybookIds = [.. links] });
        }

        // Disabled sources and sources with an import error are left out of the profile.
        await repository.SaveSourceAsync(new DocumentEntry { Title = "disabled", Purpose = SourcePurpose.Context, Enabled = false });
        await repository.SaveSourceAsync(new DocumentEntry { Title = "failed", Purpose = SourcePurpose.Context, ImportError = "unreadable" });
        var content = host.Get<ContentSource>();

        // Before any session runs, only Context documents and unlinked Auto documents are used.
        Assert.Equal(["context", "auto"], (await content.LoadProfileAsync())!.Documents.Select(document => document.Title));
        // Starting a coding session makes it the running playbook, which adds the Auto and
        // Playbook documents linked to it.
        await host.Get<VoiceSession>().StartAsync("coding", CancellationToken.None);
        var profile = await content.LoadProfileAsync();

        Assert.Equal(["context", "auto", "auto-coding", "playbook-coding"], profile!.Documents.Select(document => document.Title));
        // BuildContext writes each document as a "## title" heading followed by its text.
        Assert.Contains("## playbook-coding\nplaybook-coding", profile.BuildContext());
    }

    private string Write(string name, string text)
    {
        var path = Path.Combine(_files, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The paths are joined with ';' into FilePicker:Files, where the page's import reads them.
    /// </summary>
    private static Task<TestHost> StartAsync(params string[] files) => TestHost.StartAsync(("FilePicker:Files", string.Join(';', files)));

    private static async Task<SourcesPage> OpenPageAsync(TestHost host)
    {
        var page = new SourcesPage();
        // Fills each non-public [Inject] property from the host's services, as rendering would.
        foreach (var property in typeof(SourcesPage).GetProperties(BindingFlags.Instance | BindingFlags.NonPublic).Where(property => property.IsDefined(typeof(InjectAttribute))))
        {
            property.SetValue(page, host.Services.GetRequiredService(property.PropertyType));
        }

        // Initialisation loads the stored sources into the page before any handler runs.
        await Private.CallAsync(page, "OnInitializedAsync");
        return page;
    }

    private static IReadOnlyList<DocumentEntry> Sources(SourcesPage page) => Private.Get<IReadOnlyList<DocumentEntry>>(page, "sources");
}
