/*
 * Renders the home route as a Blazor component that gathers readiness flags, a short playbook list
 * and session history once during initialization, then draws the page from those cached fields.
 * OnInitializedAsync awaits settings, catalog, key probes and history in sequence and fills the
 * fields. BuildRenderTree mostly reads those fields, but the privacy banner and the third
 * checklist step query their services again on every render. _canAnalyze ties the two halves
 * together: while false, the setup checklist is shown and the Output Logs button is disabled.
 * Buttons hand off to OpenSessions, OpenPlaybooks, OpenSources and OpenLiveSession; the section
 * headers and recent runs are plain links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

[Route("/")]
public sealed partial class HomePage : ComponentBase
{
    /// <summary>
    /// Set from the "source" key probe. It drives the first checklist step's mark and button text,
    /// and it is one of the two inputs to _canAnalyze.
    /// </summary>
    private bool _hasSourceUrl;

    /// <summary>
    /// Set from the "grammar" key probe. It only affects the second checklist step's mark and
    /// button text; it plays no part in _canAnalyze.
    /// </summary>
    private bool _hasAnyGrammar;

    /// <summary>
    /// Only switches the sub-text of the second checklist step.
    /// </summary>
    private bool _isSpeechModelReady;

    /// <summary>
    /// Computed once in OnInitializedAsync and never recomputed on later renders. For example, with
    /// a source URL present but Capture.IsReady() false it stays false, so the checklist stays
    /// visible and the button stays disabled even if capture becomes ready afterwards.
    /// </summary>
    private bool _canAnalyze;

    /// <summary>
    /// The framework assigns the injected properties before OnInitializedAsync runs; the default!
    /// initializers only silence nullable warnings.
    /// </summary>
    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private VoskTranscriber Transcriber { get; set; } = default!;

    /// <summary>
    /// Read during initialization for _canAnalyze and again on each render by the third checklist
    /// step.
    /// </summary>
    [Inject]
    private IAudioCaptureService Capture { get; set; } = default!;

    [Inject]
    private IPrivacyStore Privacy { get; set; } = default!;

    [Inject]
    private IPlaybookCatalog Playbooks { get; set; } = default!;

    [Inject]
    private IHistoryStore History { get; set; } = default!;

    [Inject]
    private IKeyStore Keys { get; set; } = default!;

    [Inject]
    private ISettingsStore Settings { get; set; } = default!;

    /// <summary>
    /// Empty defaults matter because the page can render before initialization finishes. The loops
    /// then iterate nothing instead of failing on null.
    /// </summary>
    private IReadOnlyList<PersonaPreset> _playbooks = Array.Empty<PersonaPreset>();

    /// <summary>
    /// Holds at most four runs, taken in the order ListRecentAsync returns them.
    /// </summary>
    private IReadOnlyList<SessionSummary> _recentSessions = Array.Empty<SessionSummary>();

    /// <summary>
    /// Empty until initialization completes, so any early render shows an empty stat grid.
    /// </summary>
    private List<SummaryRow> _summaryCards = new();

    /// <summary>
    /// If an await here does not complete synchronously, ComponentBase renders once with the
    /// default field values and again when this method finishes. In that first render _canAnalyze
    /// is false, so the checklist briefly appears. Every call passes CancellationToken.None, so
    /// none of them is cancelled when the user leaves the page.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Settings.LoadAsync(CancellationToken.None);
        // The catalog refresh is awaited before GetItems is read further down.
        await Playbooks.RefreshAsync(CancellationToken.None);
        _hasSourceUrl = await Keys.ProbeAsync("source", CancellationToken.None);
        _hasAnyGrammar = await Keys.ProbeAsync("grammar", CancellationToken.None);
        // Only the boolean result of IsModelReady is kept; the reason itself is discarded.
        _isSpeechModelReady = Transcriber.IsModelReady(out _);
        // Uses the probed source flag and a live capture check; the grammar flag and model
        // readiness are not part of this condition.
        _canAnalyze = _hasSourceUrl && Capture.IsReady();
        // Filtered before taking, so the page shows up to six items that pass HasName, not
        // whichever six come first in the catalog.
        _playbooks = Playbooks.GetItems()
            .Where(HasName)
            .Take(6)
            .ToList();

        // Everything after this point depends on the full history list. The display list is
        // trimmed to four, but the totals cover every returned run.
        var runs = await History.ListRecentAsync(CancellationToken.None);
        _recentSessions = runs.Take(4).ToList();
        // Sum over an empty list yields 0. Example: runs with 100, 250 and 0 words give 350.
        var words = runs.Sum(WordCountOf);
        // Starts from TimeSpan.Zero and lets TotalDuration fold each run into the running total,
        // so an empty history gives zero duration.
        var duration = runs.Aggregate(TimeSpan.Zero, TotalDuration);
        var cues = runs.Sum(ExchangeCountOf);

        // The card order here is the display order in the grid. "N0" uses the current culture's
        // group separator, so 12345 words shows as "12,345" under en-US.
        _summaryCards = new List<SummaryRow>(4)
        {
            new SummaryRow("Sessions", runs.Count.ToString(), "Recent output logs", "history"),
            new SummaryRow("Time analyzed", FormatDuration(duration), "Across recent sessions", "schedule"),
            new SummaryRow("Words", words.ToString("N0"), "Transcribed words", "notes"),
            new SummaryRow("Cues", cues.ToString("N0"), "Generated cues", "subtitles"),
        };
    }

    /// <summary>
    /// Each sequence number is a fixed literal tied to its position in this method, and the
    /// renderer's diff relies on it. New frames need their own unused constants, and existing
    /// numbers should not be renumbered or computed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // PageTitle sets the document title to its child content.
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) => {
__builder2.AddContent(2, "CoderCue Desktop");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\r\n");
        __builder.OpenElement(4, "section");
        __builder.AddAttribute(5, "class", "workflow-hero compact-home-hero home-command-hero");
        // The hero copy is one raw HTML string emitted as a single markup block; any text change
        // means editing the string, escapes included.
        __builder.AddMarkupContent(6, "\r\n  <div class=\"workflow-hero-copy\">\r\n    <p class=\"eyebrow\">CoderCue workflow</p>\r\n    <h2>Start a coding session</h2>\r\n    <p class=\"hero-text\">Manage source files, choose one unified grammar library, enter a video URL, and inspect generated notes synchronized with subtitles.</p>\r\n    <div class=\"workflow-steps\" aria-label=\"Session workflow\">\r\n      <span>1. Select the default grammar library</span>\r\n      <span>2. Submit a live speech URL</span>\r\n      <span>3. Run and review transcript-to-cue output</span>\r\n    </div>\r\n  </div>\r\n\r\n  ");
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "workflow-actions home-command-actions");
        __builder.OpenComponent<ParameterBanner>(9);
        // Each of the three banner parameters calls Privacy.GetCurrent().IsActive() on its own on
        // every render; none of the results is stored in a field.
        __builder.AddComponentParameter(10, "Title", Privacy.GetCurrent().IsActive() ? "Session running" : "No active session");
        __builder.AddComponentParameter(11, "Detail", Privacy.GetCurrent().IsActive() ? "Live speech is being processed" : "Start a session to generate cues");
        __builder.AddComponentParameter(12, "Tone", Privacy.GetCurrent().IsActive() ? "success" : "muted");
        __builder.CloseComponent();
        __builder.AddMarkupContent(13, "\r\n    ");
        __builder.OpenElement(14, "button");
        __builder.AddAttribute(15, "class", "btn-danger-action home-command-link");
        // Creating the callback with this as receiver makes the component re-render after
        // OpenSessions runs.
        __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSessions));
        // A false value makes Blazor omit the disabled attribute entirely, so the button is
        // enabled exactly when _canAnalyze is true.
        __builder.AddAttribute(17, "disabled", !_canAnalyze);
        __builder.OpenComponent<IconComponent>(18);
        __builder.AddComponentParameter(19, "IconName", "library_add_check");
        __builder.AddComponentParameter(20, "Size", 15);
        __builder.CloseComponent();
        __builder.AddMarkupContent(21, "\r\n      Output Logs\r\n    ");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\n\r\n");
        __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "class", "home-v2");
        // The checklist card is rendered only while _canAnalyze is false. Its three steps each
        // mark their own condition through GateMark.
        if (!_canAnalyze)
        {
            __builder.OpenElement(25, "section");
            __builder.AddAttribute(26, "class", "home-v2-card home-gate");
            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "class", "home-v2-head");
            __builder.OpenComponent<IconComponent>(29);
            __builder.AddComponentParameter(30, "IconName", "checklist");
            __builder.AddComponentParameter(31, "Size", 17);
            __builder.AddComponentParameter(32, "ExtraClass", "app-material-icon--btn");
            __builder.CloseComponent();
            __builder.AddMarkupContent(33, "\r\n        ");
            __builder.AddMarkupContent(34, "<span class=\"home-v2-eyebrow\">Start here</span>\r\n        <h2>Two things are missing</h2>\r\n        <p class=\"text-muted small mb-0\">Analyze is disabled until both are set.</p>");
            __builder.CloseElement();
            __builder.AddMarkupContent(35, "\r\n\r\n      ");
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "home-gate-steps");
            __builder.OpenElement(38, "div");
            __builder.AddAttribute(39, "class", "home-gate-step");
            __builder.AddContent(40, GateMark(_hasSourceUrl));
            __builder.AddMarkupContent(41, "\r\n          ");
            __builder.AddMarkupContent(42, "<span class=\"home-gate-step-copy\"><span class=\"home-gate-step-label\">Choose a grammar library</span><span class=\"home-gate-step-sub\">One research library, TOC, and reader URL</span></span>");
            __builder.OpenElement(43, "button");
            __builder.AddAttribute(44, "class", "home-pill-link home-pill-secondary");
            __builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPlaybooks));
            // Once the source flag is set, the button shows a check mark but stays clickable.
            __builder.AddContent(46, _hasSourceUrl ? "✓" : "Choose Grammar Library");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(47, "\r\n        ");
            __builder.OpenElement(48, "div");
            __builder.AddAttribute(49, "class", "home-gate-step");
            __builder.AddContent(50, GateMark(_hasAnyGrammar));
            __builder.AddMarkupContent(51, "\r\n          ");
            __builder.OpenElement(52, "div");
            __builder.AddAttribute(53, "class", "home-gate-step-copy");
            __builder.AddMarkupContent(54, "<span class=\"home-gate-step-label\">Open a live speech source</span>");
            __builder.OpenElement(55, "div");
            __builder.AddAttribute(56, "class", "home-gate-step-sub");
            // This sub-text depends on the speech model; the mark and button of this step use
            // _hasAnyGrammar instead.
            if (_isSpeechModelReady)
            {
                __builder.AddMarkupContent(57, "Ready — no transcript needed");
            }
            else
            {
                __builder.AddMarkupContent(58, "YouTube URL, live speech feed, or file upload");
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(59, "\r\n          ");
            __builder.OpenElement(60, "button");
            __builder.AddAttribute(61, "class", "home-pill-link home-pill-secondary");
            __builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSources));
            __builder.AddContent(63, _hasAnyGrammar ? "✓" : "Open URL");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(64, "\r\n        ");
            __builder.OpenElement(65, "div");
            __builder.AddAttribute(66, "class", "home-gate-step");
            // Unlike the gate as a whole, this step queries Capture.IsReady() live. It calls it
            // three times per render, for the mark, the sub-text and the state label.
            __builder.AddContent(67, GateMark(Capture.IsReady()));
            __builder.AddMarkupContent(68, "\r\n          ");
            __builder.OpenElement(69, "div");
            __builder.AddAttribute(70, "class", "home-gate-step-copy");
            __builder.AddMarkupContent(71, "<span class=\"home-gate-step-label\">Start a coding session</span>");
            __builder.OpenElement(72, "div");
            __builder.AddAttribute(73, "class", "home-gate-step-sub");
            // When capture is not ready, the sub-text shows Capture.SessionId in place of "Ready".
            __builder.AddContent(74, Capture.IsReady() ? "Ready" : Capture.SessionId);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(75, "\r\n          ");
            __builder.OpenElement(76, "span");
            __builder.AddAttribute(77, "class", "home-gate-step-state");
            __builder.AddContent(78, Capture.IsReady() ? "ready" : "next");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The stat grid is always rendered, with one card per row in _summaryCards (four after
        // initialization).
        __builder.OpenElement(79, "section");
        __builder.AddAttribute(80, "class", "home-v2-grid");
        // Every iteration reuses sequence numbers 81–100, and the cards have no key, so the diff
        // matches them by position.
        foreach (var row in _summaryCards)
        {
            __builder.OpenElement(81, "div");
            __builder.AddAttribute(82, "class", "home-v2-card");
            __builder.OpenElement(83, "div");
            __builder.AddAttribute(84, "class", "home-v2-stat-head");
            __builder.OpenComponent<IconComponent>(85);
            __builder.AddComponentParameter(86, "IconName", row.Icon);
            __builder.AddComponentParameter(87, "Size", 13);
            __builder.AddComponentParameter(88, "ExtraClass", "app-material-icon--home-library");
            __builder.CloseComponent();
            __builder.AddMarkupContent(89, "\r\n          ");
            __builder.OpenElement(90, "span");
            __builder.AddAttribute(91, "class", "home-v2-stat-label");
            __builder.AddContent(92, row.Label);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(93, "\r\n        ");
            __builder.OpenElement(94, "div");
            __builder.AddAttribute(95, "class", "home-v2-stat-value");
            __builder.AddContent(96, row.Value);
            __builder.CloseElement();
            __builder.AddMarkupContent(97, "\r\n        ");
            __builder.OpenElement(98, "div");
            __builder.AddAttribute(99, "class", "home-v2-stat-hint");
            __builder.AddContent(100, row.Hint);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(101, "\r\n\r\n  ");
        __builder.OpenElement(102, "section");
        __builder.OpenElement(103, "div");
        __builder.AddAttribute(104, "class", "home-v2-row home-v2-row-head");
        __builder.AddMarkupContent(105, "<span class=\"home-v2-eyebrow\">Grammar archives</span>");
        __builder.OpenElement(106, "a");
        __builder.AddAttribute(107, "href", "/playbooks");
        __builder.AddAttribute(108, "class", "home-v2-link");
        __builder.AddMarkupContent(109, "Open archives");
        __builder.OpenComponent<IconComponent>(110);
        __builder.AddComponentParameter(111, "IconName", "chevron_right");
        __builder.AddComponentParameter(112, "Size", 14);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(113, "\r\n\r\n      ");
        __builder.OpenElement(114, "div");
        __builder.AddAttribute(115, "class", "home-v2-library-list");
        // Renders at most six rows, because _playbooks was capped by Take(6). An empty catalog
        // leaves the list container empty but still shown.
        foreach (var entry in _playbooks)
        {
            __builder.OpenElement(116, "button");
            __builder.AddAttribute(117, "class", "home-v2-library-row");
            // The foreach variable is fresh on each iteration, so each row's lambda captures its
            // own entry and passes that entry's Id.
            __builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenLiveSession(entry.Id)));
            __builder.OpenElement(119, "div");
            __builder.AddAttribute(120, "class", "home-v2-library-title");
            __builder.OpenElement(121, "span");
            __builder.AddAttribute(122, "class", "home-v2-library-glyph");
            __builder.OpenComponent<IconComponent>(123);
            __builder.AddComponentParameter(124, "IconName", entry.Icon);
            __builder.AddComponentParameter(125, "Size", 16);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(126, "\r\n            ");
            __builder.OpenElement(127, "div");
            __builder.AddAttribute(128, "class", "home-v2-library-copy");
            __builder.OpenElement(129, "div");
            __builder.AddAttribute(130, "class", "home-v2-library-name");
            __builder.AddContent(131, entry.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(132, " ");
            __builder.OpenElement(133, "div");
            __builder.AddAttribute(134, "class", "home-v2-library-tagline");
            __builder.AddContent(135, entry.Tagline);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(136, "\r\n            ");
            __builder.OpenComponent<IconComponent>(137);
            __builder.AddComponentParameter(138, "IconName", "arrow_forward");
            __builder.AddComponentParameter(139, "Size", 15);
            __builder.AddComponentParameter(140, "ExtraClass", "home-v2-library-go");
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        // With no recent runs the whole Recent Activity section is left out, header link included.
        if (_recentSessions.Count > 0)
        {
            __builder.OpenElement(141, "section");
            __builder.OpenElement(142, "div");
            __builder.AddAttribute(143, "class", "home-v2-row home-v2-row-head");
            __builder.AddMarkupContent(144, "<span class=\"home-v2-eyebrow\">Recent Activity</span>");
            __builder.OpenElement(145, "a");
            __builder.AddAttribute(146, "href", "/sessions");
            __builder.AddAttribute(147, "class", "home-v2-link");
            __builder.AddMarkupContent(148, "Output Logs");
            __builder.OpenComponent<IconComponent>(149);
            __builder.AddComponentParameter(150, "IconName", "chevron_right");
            __builder.AddComponentParameter(151, "Size", 14);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(152, "\r\n\r\n      ");
            __builder.OpenElement(153, "div");
            __builder.AddAttribute(154, "class", "home-v2-recent-runs");
            // At most four rows, because _recentSessions was trimmed with Take(4).
            foreach (var run in _recentSessions)
            {
                __builder.OpenElement(155, "a");
                // Each run links to its own page, built by appending GetId() to "/sessions/".
                __builder.AddAttribute(156, "href", "/sessions/" + run.GetId());
                __builder.AddAttribute(157, "class", "home-v2-recent-run");
                __builder.OpenElement(158, "span");
                __builder.AddAttribute(159, "class", "home-v2-recent-glyph");
                __builder.OpenComponent<IconComponent>(160);
                __builder.AddComponentParameter(161, "IconName", "history");
                __builder.AddComponentParameter(162, "Size", 14);
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(163, "\r\n            ");
                __builder.OpenElement(164, "div");
                __builder.AddAttribute(165, "class", "home-gate-step-copy");
                __builder.OpenElement(166, "div");
                __builder.AddAttribute(167, "class", "home-v2-recent-title");
                __builder.AddContent(168, run.GetTitle());
                __builder.CloseElement();
                __builder.AddMarkupContent(169, " ");
                __builder.OpenElement(170, "div");
                __builder.AddAttribute(171, "class", "home-v2-recent-meta");
                __builder.AddContent(172, run.GetPlaybookName());
                __builder.AddMarkupContent(173, " · ");
                // The counts are rendered with default formatting, without the "N0" grouping used
                // in the summary cards.
                __builder.AddContent(174, run.GetExchangeCount());
                __builder.AddMarkupContent(175, " cues · ");
                __builder.AddContent(176, run.GetWordCount());
                __builder.AddMarkupContent(177, " words");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(178, "\r\n            ");
                __builder.OpenElement(179, "div");
                __builder.AddAttribute(180, "class", "home-v2-recent-foot");
                __builder.OpenElement(181, "div");
                __builder.AddAttribute(182, "class", "home-v2-metrics");
                // Uses the same FormatDuration helper as the "Time analyzed" card, so per-run and
                // total durations share one format.
                __builder.AddContent(183, FormatDuration(run.GetDuration()));
                __builder.CloseElement();
                __builder.AddMarkupContent(184, " ");
                __builder.OpenElement(185, "div");
                __builder.AddAttribute(186, "class", "home-v2-recent-stamp");
                // Shows the month abbreviation, day, 12-hour time and AM/PM designator, formatted
                // with the current culture.
                __builder.AddContent(187, run.GetStartedAt().ToString("MMM d, h:mm tt"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// One stat card. Value is preformatted text, and Icon is passed as the card's IconName.
    /// </summary>
    private sealed record SummaryRow(string Label, string Value, string Hint, string Icon);
}
