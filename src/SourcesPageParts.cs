/*
 * Supplies the Sources page's smaller members: injected services, the title, the list it shows,
 * and the icon and purpose text for each document. Counts and token totals take only usable
 * documents, those enabled and read without error. ContentSource applies the same test before
 * giving a session any Sources context.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

public sealed partial class SourcesPage
{
    [Inject] private ISettingsStore Settings { get; set; } = default!;
    [Inject] private IPlaybookCatalog Playbooks { get; set; } = default!;
    [Inject] private MemoryRepository MemoryRepository { get; set; } = default!;
    [Inject] private ContentSource ContentSource { get; set; } = default!;

    private void RenderPageTitle(RenderTreeBuilder builder) => builder.AddContent(0, "Sources");

    /// <summary>
    /// The full list, including disabled entries and failed imports.
    /// </summary>
    private IReadOnlyList<DocumentEntry> VisibleSources() => sources;

    private void SetSources(IReadOnlyList<DocumentEntry> loaded) => sources = loaded;

    /// <summary>Whether any file is enabled and was read without error, so a session gets something from Sources.</summary>
    private bool HasUsableSources() => sources.Any(source => source.IsUsable());

    /// <summary>
    /// Counts usable entries, so an enabled file whose import failed is left out.
    /// </summary>
    private int CountEnabledSources() => sources.Count(source => source.IsUsable());

    /// <summary>
    /// EstimatedTokens is set at import as text length divided by four, so a 10,000-character
    /// document adds 2,500.
    /// </summary>
    private int TotalEstimatedTokens() => sources.Where(source => source.IsUsable()).Sum(source => source.EstimatedTokens);

    /// <summary>A Material icon name for the file's format, or the error icon when its import failed.</summary>
    private static string GetSourceIcon(DocumentEntry source) => source.ImportError is not null
        ? "error"
        : source.Format switch
        {
            DocumentFormat.Markdown => "notes",
            DocumentFormat.Pdf => "picture_as_pdf",
            DocumentFormat.Docx => "article",
            _ => "description"
        };

    /// <summary>
    /// The default arm covers Auto, and so does the one in FormatPurpose.
    /// </summary>
    private static string DescribePurpose(SourcePurpose purpose) => purpose switch
    {
        SourcePurpose.Context => "Used as context in every session.",
        SourcePurpose.Playbook => "Used only in sessions of the playbooks it is linked to.",
        _ => "Used in every session until it is linked to playbooks, then only in theirs."
    };

    private static string FormatPurpose(SourcePurpose purpose) => purpose switch
    {
        SourcePurpose.Context => "Context",
        SourcePurpose.Playbook => "Playbook",
        _ => "Auto"
    };

    private void DismissImportError() => importError = null;
}
