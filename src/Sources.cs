using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

/// <summary>The document formats Sources can read text from.</summary>
public enum DocumentFormat
{
    PlainText,
    Markdown,
    Pdf,
    Docx
}

/// <summary>
///     When a document is given to a session: Context always, Playbook only for its linked playbooks,
///     Auto like Playbook once it has links and like Context before.
/// </summary>
public enum SourcePurpose
{
    Auto,
    Context,
    Playbook
}

/// <summary>One imported document: its extracted text, how the user set it up, or why it could not be read.</summary>
public sealed class DocumentEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string FileName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string KindLabel { get; set; } = string.Empty;
    public DocumentFormat Format { get; set; }
    public int EstimatedTokens { get; set; }
    /// <summary>Why the file could not be read; null when it was.</summary>
    public string? ImportError { get; set; }
    public bool Enabled { get; set; } = true;
    public SourcePurpose Purpose { get; set; } = SourcePurpose.Auto;
    public List<string> PlaybookIds { get; set; } = [];
    public DateTimeOffset ImportedAt { get; set; } = DateTimeOffset.Now;
    public string Text { get; set; } = string.Empty;

    /// <summary>Enabled and read without error, so its text can go to a session.</summary>
    public bool IsUsable() => Enabled && ImportError is null;
}

/// <summary>
///     The Sources store: the imported documents, text included, in sources/sources.json under the app data
///     folder. Every read comes from the file, so callers get entries of their own to change and save.
/// </summary>
public sealed class MemoryRepository(ILogger<MemoryRepository> logger)
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private static readonly Dictionary<string, (DocumentFormat Format, string Label)> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".txt"] = (DocumentFormat.PlainText, "Text"),
        [".md"] = (DocumentFormat.Markdown, "Markdown"),
        [".markdown"] = (DocumentFormat.Markdown, "Markdown"),
        [".pdf"] = (DocumentFormat.Pdf, "PDF"),
        [".docx"] = (DocumentFormat.Docx, "Word document")
    };

    private static readonly XNamespace WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    private readonly string _path = Path.Combine(FileSystem.AppDataDirectory, "sources", "sources.json");
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    ///     Reads the file's text and saves it as a new entry. A file that can't be read, or of a type not
    ///     listed in <see cref="Kinds"/>, is saved too, with <see cref="DocumentEntry.ImportError"/> set.
    /// </summary>
    public async Task<DocumentEntry> ImportSourceAsync(string path)
    {
        var extension = Path.GetExtension(path);
        var known = Kinds.TryGetValue(extension, out var kind);
        var entry = new DocumentEntry
        {
            FileName = Path.GetFileName(path),
            Title = Path.GetFileNameWithoutExtension(path),
            KindLabel = known ? kind.Label : extension.TrimStart('.').ToUpperInvariant(),
            Format = kind.Format
        };
        try
        {
            if (!known)
            {
                throw new NotSupportedException($"Unsupported file type \"{extension}\".");
            }

            var document = await ExtractAsync(path, kind.Format).ConfigureAwait(false);
            entry.Text = document.Text;
            entry.Format = document.Format;
            entry.EstimatedTokens = document.Text.Length / 4;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Could not import {Path}.", path);
            entry.ImportError = exception.Message;
        }

        await SaveSourceAsync(entry).ConfigureAwait(false);
        return entry;
    }

    /// <summary>Saves an entry, replacing the stored one with the same id or adding it at the end.</summary>
    public Task SaveSourceAsync(DocumentEntry entry) => ChangeAsync(entries =>
    {
        var index = entries.FindIndex(stored => stored.Id == entry.Id);
        if (index >= 0)
        {
            entries[index] = entry;
        }
        else
        {
            entries.Add(entry);
        }
    });

    public Task DeleteSourceAsync(string id) => ChangeAsync(entries => entries.RemoveAll(stored => stored.Id == id));

    public async Task<IReadOnlyList<DocumentEntry>> GetSourcesAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await ReadAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ChangeAsync(Action<List<DocumentEntry>> change)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var entries = await ReadAsync().ConfigureAwait(false);
            change(entries);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(entries, JsonOptions)).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<DocumentEntry>> ReadAsync() =>
        File.Exists(_path)
            ? JsonSerializer.Deserialize<List<DocumentEntry>>(await File.ReadAllTextAsync(_path).ConfigureAwait(false), JsonOptions) ?? []
            : [];

    private static async Task<ExtractedDocument> ExtractAsync(string path, DocumentFormat format)
    {
        switch (format)
        {
            case DocumentFormat.Pdf:
                using (var pdf = PdfDocument.Open(path))
                {
                    return new ExtractedDocument(string.Join("\n\n", pdf.GetPages().Select(page => ContentOrderTextExtractor.GetText(page))), format);
                }
            case DocumentFormat.Docx:
                using (var zip = ZipFile.OpenRead(path))
                {
                    var part = zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("The file has no word/document.xml.");
                    await using var stream = part.Open();
                    var xml = await XDocument.LoadAsync(stream, LoadOptions.None, CancellationToken.None).ConfigureAwait(false);
                    return new ExtractedDocument(string.Join("\n", xml.Descendants(WordNamespace + "p").Select(ReadParagraph)), format);
                }
            default:
                return new ExtractedDocument(await File.ReadAllTextAsync(path).ConfigureAwait(false), format);
        }
    }

    /// <summary>The text runs of one Word paragraph, with its tabs and line breaks.</summary>
    private static string ReadParagraph(XElement paragraph)
    {
        var text = new StringBuilder();
        foreach (var element in paragraph.Descendants())
        {
            if (element.Name == WordNamespace + "t")
            {
                text.Append(element.Value);
            }
            else if (element.Name == WordNamespace + "tab")
            {
                text.Append('\t');
            }
            else if (element.Name == WordNamespace + "br")
            {
                text.Append('\n');
            }
        }

        return text.ToString();
    }
}

/// <summary>
///     The context the enabled Sources documents give the running session. The list is cached until the Sources
///     page calls <see cref="Invalidate"/> after a change.
/// </summary>
public sealed class ContentSource(MemoryRepository repository, ISettingsStore settings, IServiceProvider services) : IProfileSource
{
    private IReadOnlyList<DocumentEntry>? _cache;

    /// <summary>Drops the cached list so the next call reads the repository again.</summary>
    public void Invalidate() => _cache = null;

    /// <summary>
    ///     Whether the settings send the Sources documents and any document is enabled and was read without error.
    ///     Loads the list when none is cached.
    /// </summary>
    public bool IsSupported() => settings.GetCurrent().Ai.UseSources && (_cache ??= repository.GetSourcesAsync().GetAwaiter().GetResult()).Any(document => document.IsUsable());

    /// <summary>
    ///     The usable documents that fit the running session's playbook: Context ones always, Playbook ones when
    ///     linked to it, Auto ones like Playbook when they have links and like Context otherwise. Null when none fit.
    /// </summary>
    public async Task<SourceProfile?> LoadProfileAsync(CancellationToken cancellationToken = default)
    {
        var sources = _cache ??= await repository.GetSourcesAsync().ConfigureAwait(false);
        var playbookId = services.GetRequiredService<VoiceSession>().GetController().GetActiveRecord()?.PlaybookId;
        var documents = sources
            .Where(document => document.IsUsable())
            .Where(document => document.Purpose == SourcePurpose.Context
                               || document.Purpose == SourcePurpose.Auto && document.PlaybookIds.Count == 0
                               || playbookId is not null && document.PlaybookIds.Contains(playbookId, StringComparer.OrdinalIgnoreCase))
            .ToList();
        return documents.Count == 0 ? null : new SourceProfile(documents);
    }
}
