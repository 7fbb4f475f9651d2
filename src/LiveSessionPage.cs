/*
 * Renders and drives the live voice-session page as a hand-built Blazor render tree.
 * BuildRenderTree picks one of three states. Until OnInitializedAsync finishes it shows a loading
 * placeholder. When the controller from SessionManager has no active record it shows an idle view
 * for choosing a playbook and starting. Otherwise it shows a session view with a header, toolbar,
 * warning banners, exchanges, transcript, audio diagnostics, composer and quick-action sidebar.
 * Click and key handlers call into SessionManager, Settings and PrivacyStore, then set scroll
 * flags that OnAfterRenderAsync turns into JavaScript calls through JS under a 180 ms throttle.
 * Subscriptions made during initialization are removed in Dispose, which also sets a flag that
 * stops later post-render JavaScript work.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

[Route("/live")]
public sealed partial class LiveSessionPage : ComponentBase,
    IDisposable
{
    /// <summary>
    /// Starts true so that renders happening before OnInitializedAsync finishes its awaits show
    /// only the page title and the loading markup. OnInitializedAsync clears it as its very last
    /// step.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Set by Dispose and checked first in OnAfterRenderAsync, so no JavaScript interop is
    /// attempted after the component has been torn down.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Blocks a second concurrent run of RefreshProfileAsync. While it is true, the refresh button
    /// is disabled and its icon and label are swapped.
    /// </summary>
    private bool isRefreshingProfile;
    /// <summary>
    /// Chooses the pause button's icon and label. StartSessionAsync and StopSessionAsync both reset
    /// it to false, so a later session begins unpaused.
    /// </summary>
    private bool isPaused;
    /// <summary>
    /// Holds the full exception text from a failed StartSessionAsync. The idle view shows its error
    /// block only when this is non-empty, and each start attempt clears it first.
    /// </summary>
    private string? initError;
    /// <summary>
    /// While false, the transcript panel renders only the last 50 entries and offers a button to
    /// reveal the rest. Once true, every entry renders.
    /// </summary>
    private bool showFullTranscript;
    /// <summary>
    /// These three readiness flags are filled once in OnInitializedAsync from the key store and the
    /// transcriber.
    /// </summary>
    private bool hasChatKey;
    private bool hasTranscriptionKey;
    private bool isSpeechModelReady;
    /// <summary>
    /// Filled by the element-reference capture callbacks in the exchanges and transcript panels,
    /// then handed to JavaScript for scrolling. They refer to live elements only after a render
    /// that produced those panels.
    /// </summary>
    private ElementReference exchangeListElement;
    private ElementReference transcriptElement;
    /// <summary>
    /// Scroll requests raised by the handlers. OnAfterRenderAsync clears a flag only when it
    /// actually scrolls, so a throttled request stays set for a later render.
    /// </summary>
    private bool scrollExchangesPending;
    private bool scrollTranscriptPending;
    /// <summary>
    /// Started at construction and restarted on each exchange-list scroll. OnAfterRenderAsync
    /// treats any render less than 180 ms after the last restart as throttled, and that includes
    /// the first 180 ms of the component's life.
    /// </summary>
    private readonly Stopwatch scrollWatch = Stopwatch.StartNew();
    /// <summary>
    /// The starting values come from ResourceStrings and are replaced in OnInitializedAsync by
    /// catalog lookups. selectedPlaybookId drives the idle view's cards and summary;
    /// selectedApplyPlaybookId drives the sidebar's apply selector.
    /// </summary>
    private string selectedPlaybookId = ResourceStrings.Get(1651107377);
    private string selectedApplyPlaybookId = ResourceStrings.Get(1651107377);
    /// <summary>
    /// Composer mode. Its starting value is the same resource key the primary mode button compares
    /// against to mark itself active. The other key, checked in BuildComposer and SubmitDraftAsync,
    /// selects the secondary send path.
    /// </summary>
    private string pendingMode = ResourceStrings.Get(1651107361);
    /// <summary>
    /// Two-way bound to the composer input. SubmitDraftAsync trims it, and the send button stays
    /// disabled while it is empty or whitespace.
    /// </summary>
    private string composer = string.Empty;

    /// <summary>
    /// Services supplied by the Blazor injector. They are null-forgiven and become usable once
    /// injection has run, which happens before OnInitializedAsync.
    /// </summary>
    [Inject] private IProfileSource ProfileSource { get; set; } = default!;
    [Inject] private IDeviceMonitor DeviceMonitor { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private VoskTranscriber Transcriber { get; set; } = default!;
    [Inject] private IPrivacyStore PrivacyStore { get; set; } = default!;
    [Inject] private IAudioCaptureService Capture { get; set; } = default!;
    [Inject] private IKeyStore Keys { get; set; } = default!;
    [Inject] private ISettingsStore Settings { get; set; } = default!;
    [Inject] private IPlaybookCatalog PlaybookCatalog { get; set; } = default!;
    [Inject] private VoiceSession SessionManager { get; set; } = default!;

    /// <summary>
    /// Blazor diffs render trees by the fixed sequence number of each call site, so these numbers
    /// must stay constant per call site. Loop iterations repeat the same numbers, and the helper
    /// methods below take consecutive blocks so the numbers keep rising through the whole output.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is emitted before any branch, so it is present in the loading, idle and
        // session states alike.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, ResourceStrings.Get(1651077023), PageTitleContent);
        builder.CloseComponent();
        if (isLoading)
        {
            // Early return: while loading, nothing that depends on settings, the catalog or the
            // controller is touched.
            builder.AddMarkupContent(3, ResourceStrings.Get(1651107375));
            return;
        }

        // A null active record means no session exists yet, so the idle view is built instead of
        // the session view.
        if (SessionManager.GetController().GetActiveRecord() == null)
        {
            BuildIdleView(builder);
            return;
        }

        // The controller and record are fetched again here and passed down, so every session
        // helper reads the same pair of objects during this render.
        var controller = SessionManager.GetController();
        var record = controller.GetActiveRecord();
        BuildSessionView(builder, controller, record);
    }

    /// <summary>
    /// Builds the pre-session screen. It holds an optional start-error block, an optional blocking
    /// notice with a dismiss button, one selectable card per catalog playbook, and a summary with
    /// the start button. Every OpenElement and OpenComponent here has a matching close; an
    /// unbalanced pair would misplace all later frames on the page.
    /// </summary>
    private void BuildIdleView(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(4, ResourceStrings.Get(1651107136));
        builder.OpenElement(5, ResourceStrings.Get(1651075987));
        builder.AddAttribute(6, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651099378));
        // Shown after a failed StartSessionAsync. AddContent writes the exception text as encoded
        // text, not as markup.
        if (!string.IsNullOrEmpty(initError))
        {
            builder.OpenElement(7, ResourceStrings.Get(1651075987));
            builder.AddAttribute(8, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651106923));
            builder.OpenComponent<IconComponent>(9);
            builder.AddComponentParameter(10, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651055783));
            builder.AddComponentParameter(11, ResourceStrings.Get(1651076108), 16);
            builder.AddComponentParameter(12, ResourceStrings.Get(1651076219), ResourceStrings.Get(1651106956));
            builder.CloseComponent();
            builder.AddMarkupContent(13, ResourceStrings.Get(1651107030));
            builder.OpenElement(14, ResourceStrings.Get(1651075987));
            builder.AddAttribute(15, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651112019));
            builder.AddMarkupContent(16, ResourceStrings.Get(1651107023));
            builder.OpenElement(17, ResourceStrings.Get(1651055949));
            builder.AddAttribute(18, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651108700));
            builder.AddContent(19, initError);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Whitespace-only notices count as absent for this block.
        if (!string.IsNullOrWhiteSpace(BlockingNotice))
        {
            builder.OpenElement(20, ResourceStrings.Get(1651075987));
            builder.AddAttribute(21, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651108766));
            builder.OpenComponent<IconComponent>(22);
            builder.AddComponentParameter(23, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651055783));
            builder.AddComponentParameter(24, ResourceStrings.Get(1651076108), 16);
            builder.AddComponentParameter(25, ResourceStrings.Get(1651076219), ResourceStrings.Get(1651055763));
            builder.CloseComponent();
            builder.AddMarkupContent(26, ResourceStrings.Get(1651107030));
            builder.OpenElement(27, ResourceStrings.Get(1651075987));
            builder.AddAttribute(28, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651112019));
            builder.OpenElement(29, ResourceStrings.Get(1651055949));
            builder.AddAttribute(30, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651108415));
            builder.AddContent(31, BlockingNotice);
            builder.CloseElement();
            builder.AddMarkupContent(32, ResourceStrings.Get(1651108361));
            builder.AddMarkupContent(33, ResourceStrings.Get(1651108458));
            builder.CloseElement();
            builder.AddMarkupContent(34, ResourceStrings.Get(1651107030));
            builder.OpenElement(35, ResourceStrings.Get(1651075815));
            builder.AddAttribute(36, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651108510));
            // The dismiss handler goes through EventCallback.Factory with this component as
            // receiver, so Blazor re-renders the page after it runs.
            builder.AddAttribute(37, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, DismissBlockingNotice));
            builder.AddContent(38, ResourceStrings.Get(1651108606));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(39, ResourceStrings.Get(1651075987));
        builder.AddAttribute(40, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651113183));
        // Each card reuses sequence numbers 41 to 67 on every iteration. The foreach variable is
        // captured per iteration, so each click lambda sets selectedPlaybookId to its own card's
        // Id.
        foreach (var playbook in PlaybookCatalog.GetItems())
        {
            builder.OpenElement(41, ResourceStrings.Get(1651075815));
            // The attribute value is a base resource string plus an extra suffix for the selected
            // playbook only, so just the matching card carries the extra value. For example, if
            // the second item's Id equals selectedPlaybookId, only that card's value is
            // concatenated.
            builder.AddAttribute(42, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651108562) + (playbook.Id == selectedPlaybookId ? ResourceStrings.Get(1651108149) : string.Empty));
            builder.AddAttribute(43, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, () => selectedPlaybookId = playbook.Id));
            builder.OpenElement(44, ResourceStrings.Get(1651075987));
            builder.AddAttribute(45, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651054717));
            builder.OpenElement(46, ResourceStrings.Get(1651076514));
            builder.AddAttribute(47, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651106682));
            builder.OpenComponent<IconComponent>(48);
            builder.AddComponentParameter(49, ResourceStrings.Get(1651076137), playbook.Icon);
            builder.AddComponentParameter(50, ResourceStrings.Get(1651076108), 16);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(51, ResourceStrings.Get(1651108112));
            builder.OpenElement(52, ResourceStrings.Get(1651075987));
            builder.AddAttribute(53, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651112019));
            builder.OpenElement(54, ResourceStrings.Get(1651075987));
            builder.AddAttribute(55, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651076331));
            builder.OpenElement(56, ResourceStrings.Get(1651076514));
            builder.AddAttribute(57, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651108209));
            builder.AddContent(58, playbook.Name);
            builder.CloseElement();
            // Only playbooks that are not built in get the extra markup fragment after the name.
            if (!playbook.IsBuiltIn)
            {
                builder.AddMarkupContent(59, ResourceStrings.Get(1651108168));
            }
            builder.CloseElement();
            builder.AddMarkupContent(60, ResourceStrings.Get(1651108228));
            builder.OpenElement(61, ResourceStrings.Get(1651075987));
            builder.AddAttribute(62, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651106776));
            builder.AddContent(63, playbook.Description);
            builder.CloseElement();
            builder.CloseElement();
            // The selected card also gets a trailing icon, using the same Id comparison as the
            // card attribute above.
            if (playbook.Id == selectedPlaybookId)
            {
                builder.OpenComponent<IconComponent>(64);
                builder.AddComponentParameter(65, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651055641));
                builder.AddComponentParameter(66, ResourceStrings.Get(1651076108), 15);
                builder.AddComponentParameter(67, ResourceStrings.Get(1651076219), ResourceStrings.Get(1651108329));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(68, ResourceStrings.Get(1651108299));
        builder.OpenElement(69, ResourceStrings.Get(1651075987));
        builder.AddAttribute(70, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651107902));
        builder.OpenElement(71, ResourceStrings.Get(1651075987));
        builder.AddAttribute(72, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651112019));
        builder.OpenElement(73, ResourceStrings.Get(1651075987));
        builder.AddAttribute(74, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651052334));
        // The summary looks the selected playbook up with FindItem on each render. A card click
        // therefore changes the name and tagline shown here on the next render.
        builder.AddContent(75, PlaybookCatalog.FindItem(selectedPlaybookId).Name);
        builder.CloseElement();
        builder.AddMarkupContent(76, ResourceStrings.Get(1651107030));
        builder.OpenElement(77, ResourceStrings.Get(1651075987));
        builder.AddAttribute(78, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651108028));
        builder.AddContent(79, PlaybookCatalog.FindItem(selectedPlaybookId).Tagline);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(80, ResourceStrings.Get(1651107971));
        builder.OpenElement(81, ResourceStrings.Get(1651075815));
        builder.AddAttribute(82, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651111018));
        // Start button. A click runs StartSessionAsync, and the disabled attribute is bound to
        // BlockingNotice being non-null.
        builder.AddAttribute(83, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, StartSessionAsync));
        builder.AddAttribute(84, ResourceStrings.Get(1651110979), BlockingNotice != null);
        builder.OpenComponent<IconComponent>(85);
        builder.AddComponentParameter(86, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651059663));
        builder.AddComponentParameter(87, ResourceStrings.Get(1651076108), 15);
        builder.CloseComponent();
        builder.AddMarkupContent(88, ResourceStrings.Get(1651108084));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the running or finished session screen in a fixed order. First come the header (icon,
    /// title, status badges) and the toolbar, then the error and warning banners. Next is the main
    /// layout, which nests the exchanges panel, transcript panel, audio panel and composer. The
    /// quick-action sidebar comes last, outside that layout.
    /// </summary>
    private void BuildSessionView(RenderTreeBuilder builder, SessionController controller, SessionRecord record)
    {
        builder.OpenElement(89, ResourceStrings.Get(1651111217));
        builder.AddAttribute(90, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651111202));
        builder.OpenElement(91, ResourceStrings.Get(1651075987));
        builder.AddAttribute(92, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651108046));
        builder.OpenElement(93, ResourceStrings.Get(1651076514));
        builder.AddAttribute(94, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651109648));
        builder.OpenComponent<IconComponent>(95);
        // The header icon comes from the current playbook, which can differ from the playbook
        // recorded on individual exchanges.
        builder.AddComponentParameter(96, ResourceStrings.Get(1651076137), CurrentPlaybook().Icon);
        builder.AddComponentParameter(97, ResourceStrings.Get(1651076108), 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(98, ResourceStrings.Get(1651107971));
        builder.OpenElement(99, ResourceStrings.Get(1651075987));
        builder.AddAttribute(100, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651055939));
        builder.OpenElement(101, ResourceStrings.Get(1651075987));
        builder.AddAttribute(102, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651076331));
        builder.OpenElement(103, ResourceStrings.Get(1651109802));
        builder.AddAttribute(104, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651109779));
        builder.AddContent(105, record.Title);
        builder.CloseElement();
        // The badge slot shows the running markup while the session runs, the completed markup
        // when the controller status is Completed, and nothing in any other state.
        if (IsSessionRunning())
        {
            builder.AddMarkupContent(106, ResourceStrings.Get(1651109880));
        }
        else if (controller.GetStatus() == ExchangeStatus.Completed)
        {
            builder.AddMarkupContent(107, ResourceStrings.Get(1651109392));
        }
        builder.CloseElement();
        builder.AddMarkupContent(108, ResourceStrings.Get(1651107030));
        builder.OpenElement(109, ResourceStrings.Get(1651075987));
        builder.AddAttribute(110, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651109458));
        builder.OpenElement(111, ResourceStrings.Get(1651076514));
        builder.AddAttribute(112, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651109535));
        // StatusLabel is written as encoded text next to the timer and counters.
        builder.AddContent(113, controller.StatusLabel);
        builder.CloseElement();
        builder.AddMarkupContent(114, ResourceStrings.Get(1651108361));
        builder.AddMarkupContent(115, ResourceStrings.Get(1651109630));
        // TimerDisplay receives both the start and end timestamps of the record and works out the
        // shown time itself.
        builder.OpenComponent<TimerDisplay>(116);
        builder.AddComponentParameter(117, ResourceStrings.Get(1651109182), record.StartedAt);
        builder.AddComponentParameter(118, ResourceStrings.Get(1651109166), record.EndedAt);
        builder.CloseComponent();
        builder.AddMarkupContent(119, ResourceStrings.Get(1651108361));
        builder.AddMarkupContent(120, ResourceStrings.Get(1651109630));
        builder.OpenElement(121, ResourceStrings.Get(1651076514));
        builder.AddContent(122, record.TurnCount);
        builder.AddContent(123, ResourceStrings.Get(1651109144));
        builder.CloseElement();
        // The queued badge appears only for a positive count. GetQueuedCount is called twice: once
        // for the test and once for the text.
        if (controller.GetQueuedCount() > 0)
        {
            builder.OpenElement(124, ResourceStrings.Get(1651076514));
            builder.AddAttribute(125, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651109125));
            builder.AddContent(126, controller.GetQueuedCount());
            builder.AddContent(127, ResourceStrings.Get(1651109221));
            builder.CloseElement();
        }
        // Reconnecting status adds a fixed markup fragment after the other stats.
        if (controller.GetStatus() == ExchangeStatus.Reconnecting)
        {
            builder.AddMarkupContent(128, ResourceStrings.Get(1651109209));
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(129, ResourceStrings.Get(1651108299));
        builder.OpenElement(130, ResourceStrings.Get(1651075987));
        builder.AddAttribute(131, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651111373));
        builder.OpenElement(132, ResourceStrings.Get(1651075815));
        builder.AddAttribute(133, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651109365));
        // The recording button's state attribute, icon and label all come from
        // PrivacyStore.GetState().IsRecording() as read during this render. A click flips the
        // value through ToggleRecordingAsync.
        builder.AddAttribute(134, ResourceStrings.Get(1651109352), PrivacyStore.GetState().IsRecording());
        builder.AddAttribute(135, ResourceStrings.Get(1651075779), ResourceStrings.Get(1651109342));
        builder.AddAttribute(136, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRecordingAsync));
        builder.OpenComponent<IconComponent>(137);
        builder.AddComponentParameter(138, ResourceStrings.Get(1651076137), PrivacyStore.GetState().IsRecording() ? ResourceStrings.Get(1651076098) : ResourceStrings.Get(1651076116));
        builder.AddComponentParameter(139, ResourceStrings.Get(1651076108), 13);
        builder.CloseComponent();
        builder.AddMarkupContent(140, ResourceStrings.Get(1651107030));
        builder.AddContent(141, PrivacyStore.GetState().IsRecording() ? ResourceStrings.Get(1651076154) : ResourceStrings.Get(1651076549));
        builder.CloseElement();
        builder.AddMarkupContent(142, ResourceStrings.Get(1651108887));
        builder.OpenElement(143, ResourceStrings.Get(1651075815));
        builder.AddAttribute(144, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651111965));
        builder.AddAttribute(145, ResourceStrings.Get(1651075779), ResourceStrings.Get(1651108978));
        // Disabled while a refresh is running or when the profile source reports no support. These
        // are the same two conditions that make RefreshProfileAsync return early.
        builder.AddAttribute(146, ResourceStrings.Get(1651110979), isRefreshingProfile || !ProfileSource.IsSupported());
        builder.AddAttribute(147, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, RefreshProfileAsync));
        builder.OpenComponent<IconComponent>(148);
        builder.AddComponentParameter(149, ResourceStrings.Get(1651076137), isRefreshingProfile ? ResourceStrings.Get(1651108940) : ResourceStrings.Get(1651061209));
        builder.AddComponentParameter(150, ResourceStrings.Get(1651076108), 13);
        builder.CloseComponent();
        builder.AddMarkupContent(151, ResourceStrings.Get(1651108361));
        builder.AddContent(152, isRefreshingProfile ? ResourceStrings.Get(1651109009) : ResourceStrings.Get(1651109054));
        builder.CloseElement();
        // The pause toggle is rendered only for a running session. Its icon and label depend on
        // isPaused.
        if (IsSessionRunning())
        {
            builder.OpenElement(153, ResourceStrings.Get(1651075815));
            builder.AddAttribute(154, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651111965));
            builder.AddAttribute(155, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, TogglePause));
            builder.OpenComponent<IconComponent>(156);
            builder.AddComponentParameter(157, ResourceStrings.Get(1651076137), isPaused ? ResourceStrings.Get(1651059663) : ResourceStrings.Get(1651108995));
            builder.AddComponentParameter(158, ResourceStrings.Get(1651076108), 13);
            builder.CloseComponent();
            builder.AddMarkupContent(159, ResourceStrings.Get(1651108361));
            builder.AddContent(160, isPaused ? ResourceStrings.Get(1651109115) : ResourceStrings.Get(1651109007));
            builder.CloseElement();
        }
        // A running session gets a stop button. Otherwise the same slot holds a restart button
        // wired to RestartSessionAsync.
        if (IsSessionRunning())
        {
            builder.OpenElement(161, ResourceStrings.Get(1651075815));
            builder.AddAttribute(162, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651109092));
            builder.AddAttribute(163, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, StopSessionAsync));
            builder.OpenComponent<IconComponent>(164);
            builder.AddComponentParameter(165, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651109084));
            builder.AddComponentParameter(166, ResourceStrings.Get(1651076108), 13);
            builder.CloseComponent();
            builder.AddMarkupContent(167, ResourceStrings.Get(1651109067));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(168, ResourceStrings.Get(1651075815));
            builder.AddAttribute(169, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651086081));
            builder.AddAttribute(170, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, RestartSessionAsync));
            builder.OpenComponent<IconComponent>(171);
            builder.AddComponentParameter(172, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651086206));
            builder.AddComponentParameter(173, ResourceStrings.Get(1651076108), 13);
            builder.CloseComponent();
            builder.AddMarkupContent(174, ResourceStrings.Get(1651086181));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Each of the three banners below renders only when its controller text is non-null and
        // non-empty. The audio and model warnings carry a dismiss button; the error banner does
        // not.
        var errorMessage = controller.GetErrorMessage();
        if (!string.IsNullOrEmpty(errorMessage))
        {
            builder.OpenElement(175, ResourceStrings.Get(1651075987));
            builder.AddAttribute(176, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651086243));
            builder.OpenComponent<IconComponent>(177);
            builder.AddComponentParameter(178, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651055783));
            builder.AddComponentParameter(179, ResourceStrings.Get(1651076108), 15);
            builder.AddComponentParameter(180, ResourceStrings.Get(1651076219), ResourceStrings.Get(1651106956));
            builder.CloseComponent();
            builder.AddMarkupContent(181, ResourceStrings.Get(1651107971));
            builder.OpenElement(182, ResourceStrings.Get(1651055949));
            builder.AddAttribute(183, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651086292));
            builder.AddContent(184, errorMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The audio and model warning banners share their attribute values and structure and
        // differ only in icon, text and dismiss handler.
        var audioWarning = controller.GetAudioWarning();
        if (!string.IsNullOrEmpty(audioWarning))
        {
            builder.OpenElement(185, ResourceStrings.Get(1651075987));
            builder.AddAttribute(186, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651085880));
            builder.OpenComponent<IconComponent>(187);
            builder.AddComponentParameter(188, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651055402));
            builder.AddComponentParameter(189, ResourceStrings.Get(1651076108), 15);
            builder.AddComponentParameter(190, ResourceStrings.Get(1651076219), ResourceStrings.Get(1651055763));
            builder.CloseComponent();
            builder.AddMarkupContent(191, ResourceStrings.Get(1651107971));
            builder.OpenElement(192, ResourceStrings.Get(1651055949));
            builder.AddAttribute(193, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651085929));
            builder.AddContent(194, audioWarning);
            builder.CloseElement();
            builder.AddMarkupContent(195, ResourceStrings.Get(1651107971));
            builder.OpenElement(196, ResourceStrings.Get(1651075815));
            builder.AddAttribute(197, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651086015));
            builder.AddAttribute(198, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, DismissAudioWarning));
            builder.AddContent(199, ResourceStrings.Get(1651085956));
            builder.CloseElement();
            builder.CloseElement();
        }

        var modelWarning = controller.GetModelWarning();
        if (!string.IsNullOrEmpty(modelWarning))
        {
            builder.OpenElement(200, ResourceStrings.Get(1651075987));
            builder.AddAttribute(201, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651085880));
            builder.OpenComponent<IconComponent>(202);
            builder.AddComponentParameter(203, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651055783));
            builder.AddComponentParameter(204, ResourceStrings.Get(1651076108), 15);
            builder.AddComponentParameter(205, ResourceStrings.Get(1651076219), ResourceStrings.Get(1651055763));
            builder.CloseComponent();
            builder.AddMarkupContent(206, ResourceStrings.Get(1651107971));
            builder.OpenElement(207, ResourceStrings.Get(1651055949));
            builder.AddAttribute(208, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651086070));
            builder.AddContent(209, modelWarning);
            builder.CloseElement();
            builder.AddMarkupContent(210, ResourceStrings.Get(1651107971));
            builder.OpenElement(211, ResourceStrings.Get(1651075815));
            builder.AddAttribute(212, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651086015));
            builder.AddAttribute(213, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, DismissModelWarning));
            builder.AddContent(214, ResourceStrings.Get(1651085956));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Sequence numbers jump to 275 and 327 after the helper calls because BuildExchangesPanel
        // uses 217 to 274 and BuildTranscriptPanel uses 278 to 326. Any frame added to a helper
        // needs a number inside that helper's block.
        builder.OpenElement(215, ResourceStrings.Get(1651075987));
        builder.AddAttribute(216, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651086036));
        BuildExchangesPanel(builder, controller, record);
        builder.AddMarkupContent(275, ResourceStrings.Get(1651108299));
        // This element stays open across BuildTranscriptPanel, BuildAudioPanel and BuildComposer.
        // It is closed by the second of the three closes below.
        builder.OpenElement(276, ResourceStrings.Get(1651076032));
        builder.AddAttribute(277, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651086803));
        BuildTranscriptPanel(builder, controller, record);
        builder.AddMarkupContent(327, ResourceStrings.Get(1651085476));
        builder.OpenElement(328, ResourceStrings.Get(1651075987));
        builder.AddAttribute(329, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651087429));
        BuildAudioPanel(builder, controller);
        BuildComposer(builder);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // The sidebar is appended after the main layout closes, at the same nesting level as the
        // header and toolbar.
        BuildQuickActionsSidebar(builder);
    }

    /// <summary>
    /// Builds the exchanges panel. The header shows the exchange count, an optional pending count
    /// and a clear button. Below it is a list element whose reference is captured for scrolling. An
    /// empty list gets a hint plus up to three quick actions; otherwise there is one ExchangeRow
    /// per exchange.
    /// </summary>
    private void BuildExchangesPanel(RenderTreeBuilder builder, SessionController controller, SessionRecord record)
    {
        builder.OpenElement(217, ResourceStrings.Get(1651111163));
        builder.AddAttribute(218, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651085583));
        builder.OpenElement(219, ResourceStrings.Get(1651075987));
        builder.AddAttribute(220, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651085675));
        builder.OpenComponent<IconComponent>(221);
        builder.AddComponentParameter(222, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651049497));
        builder.AddComponentParameter(223, ResourceStrings.Get(1651076108), 14);
        builder.AddComponentParameter(224, ResourceStrings.Get(1651076219), ResourceStrings.Get(1651053361));
        builder.CloseComponent();
        builder.AddMarkupContent(225, ResourceStrings.Get(1651107030));
        builder.AddMarkupContent(226, ResourceStrings.Get(1651085716));
        builder.OpenElement(227, ResourceStrings.Get(1651076514));
        builder.AddAttribute(228, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651085787));
        // The header count is the record's exchange list length, not the pending count shown
        // beside it.
        builder.AddContent(229, record.Exchanges.Count);
        builder.CloseElement();
        // The pending badge appears only when the controller reports more than zero.
        if (controller.GetPendingExchangeCount() > 0)
        {
            builder.OpenElement(230, ResourceStrings.Get(1651076514));
            builder.AddAttribute(231, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651085369));
            builder.AddContent(232, controller.GetPendingExchangeCount());
            builder.AddContent(233, ResourceStrings.Get(1651085341));
            builder.CloseElement();
        }
        // The clear button is left out when there is nothing to clear.
        if (record.Exchanges.Count > 0)
        {
            builder.OpenElement(234, ResourceStrings.Get(1651075815));
            builder.AddAttribute(235, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651085320));
            builder.AddAttribute(236, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, ClearExchanges));
            builder.OpenComponent<IconComponent>(237);
            builder.AddComponentParameter(238, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651100735));
            builder.AddComponentParameter(239, ResourceStrings.Get(1651076108), 12);
            builder.CloseComponent();
            builder.AddMarkupContent(240, ResourceStrings.Get(1651085416));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(241, ResourceStrings.Get(1651085476));
        builder.OpenElement(242, ResourceStrings.Get(1651075987));
        builder.AddAttribute(243, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651085471));
        // The renderer invokes this capture callback once the element exists. That is what lets
        // OnAfterRenderAsync pass a live reference to JavaScript for the exchange list.
        builder.AddElementReferenceCapture(244, CaptureExchangeList);
        if (record.Exchanges.Count == 0)
        {
            builder.OpenElement(245, ResourceStrings.Get(1651075987));
            builder.AddAttribute(246, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651085545));
            builder.OpenElement(247, ResourceStrings.Get(1651075987));
            builder.AddAttribute(248, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651087141));
            builder.OpenElement(249, ResourceStrings.Get(1651076514));
            builder.AddAttribute(250, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651087124));
            builder.OpenComponent<IconComponent>(251);
            builder.AddComponentParameter(252, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651049497));
            builder.AddComponentParameter(253, ResourceStrings.Get(1651076108), 20);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(254, ResourceStrings.Get(1651108228));
            builder.AddMarkupContent(255, ResourceStrings.Get(1651087266));
            builder.OpenElement(256, ResourceStrings.Get(1651055949));
            builder.AddAttribute(257, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651056106));
            // The empty-state hint chooses between two markup fragments, depending on whether the
            // controller's ListeningMode equals one specific resource string.
            if (controller.ListeningMode == ResourceStrings.Get(1651087302))
            {
                builder.AddMarkupContent(258, ResourceStrings.Get(1651086907));
            }
            else
            {
                builder.AddMarkupContent(259, ResourceStrings.Get(1651087032));
            }
            builder.CloseElement();
            builder.AddMarkupContent(260, ResourceStrings.Get(1651108228));
            builder.OpenElement(261, ResourceStrings.Get(1651075987));
            builder.AddAttribute(262, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651086701));
            // Take(3) limits the empty-state list to the first three actions of the current
            // playbook. With fewer than three actions all are shown, while the sidebar lists every
            // action.
            foreach (var action in CurrentPlaybook().QuickActions.Take(3))
            {
                builder.OpenElement(263, ResourceStrings.Get(1651075815));
                builder.AddAttribute(264, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651098797));
                builder.AddAttribute(265, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, () => RunQuickActionAsync(action)));
                builder.OpenComponent<IconComponent>(266);
                builder.AddComponentParameter(267, ResourceStrings.Get(1651076137), action.Icon);
                builder.AddComponentParameter(268, ResourceStrings.Get(1651076108), 12);
                builder.CloseComponent();
                builder.AddMarkupContent(269, ResourceStrings.Get(1651086780));
                builder.AddContent(270, action.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // An indexed loop is used so the last row can be flagged. For example, with 4
            // exchanges only index 3 passes true.
            for (var index = 0; index < record.Exchanges.Count; index++)
            {
                Exchange exchange = record.Exchanges[index];
                builder.OpenComponent<ExchangeRow>(271);
                builder.AddComponentParameter(272, ResourceStrings.Get(1651070635), exchange);
                // Each row's icon comes from the playbook recorded on that exchange, not the
                // current playbook. Rows created under a different playbook therefore keep their
                // own icon.
                builder.AddComponentParameter(273, ResourceStrings.Get(1651086733), PlaybookCatalog.FindItem(exchange.PlaybookId).Icon);
                builder.AddComponentParameter(274, ResourceStrings.Get(1651086816), index == record.Exchanges.Count - 1);
                builder.CloseComponent();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the transcript panel. The header shows the turn count, a skipped-segment count and
    /// the engine label. Below it is a list element captured for scrolling, holding either an
    /// empty-state placeholder or the transcript entries windowed to the most recent 50.
    /// </summary>
    private void BuildTranscriptPanel(RenderTreeBuilder builder, SessionController controller, SessionRecord record)
    {
        builder.OpenElement(278, ResourceStrings.Get(1651075987));
        builder.AddAttribute(279, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651086365));
        builder.OpenComponent<IconComponent>(280);
        builder.AddComponentParameter(281, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651111514));
        builder.AddComponentParameter(282, ResourceStrings.Get(1651076108), 14);
        builder.AddComponentParameter(283, ResourceStrings.Get(1651076219), ResourceStrings.Get(1651086414));
        builder.CloseComponent();
        builder.AddMarkupContent(284, ResourceStrings.Get(1651107030));
        builder.AddMarkupContent(285, ResourceStrings.Get(1651086525));
        builder.OpenElement(286, ResourceStrings.Get(1651076514));
        builder.AddAttribute(287, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651085787));
        builder.AddContent(288, record.TurnCount);
        builder.CloseElement();
        // The skipped-segments badge appears only for a positive count. The suffix after the
        // number is empty when the count is exactly 1 and a resource string otherwise.
        if (controller.GetSkippedSegmentCount() > 0)
        {
            builder.OpenElement(289, ResourceStrings.Get(1651076514));
            builder.AddAttribute(290, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651086567));
            builder.AddAttribute(291, ResourceStrings.Get(1651075779), ResourceStrings.Get(1651086534));
            builder.AddContent(292, controller.GetSkippedSegmentCount());
            builder.AddContent(293, ResourceStrings.Get(1651088314));
            builder.AddContent(294, controller.GetSkippedSegmentCount() == 1 ? string.Empty : ResourceStrings.Get(1651088294));
            builder.AddMarkupContent(295, ResourceStrings.Get(1651088303));
            builder.CloseElement();
        }
        builder.OpenElement(296, ResourceStrings.Get(1651076514));
        builder.AddAttribute(297, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651088368));
        // EngineLabel is shown as plain text in every non-loading render of the session view.
        builder.AddContent(298, controller.EngineLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(299, ResourceStrings.Get(1651085476));
        builder.OpenElement(300, ResourceStrings.Get(1651075987));
        builder.AddAttribute(301, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651088348));
        builder.AddElementReferenceCapture(302, CaptureTranscript);
        // With no transcript entries, a fixed placeholder is shown, and the show-all button and
        // entry loop are skipped.
        if (record.Transcript.Count == 0)
        {
            builder.OpenElement(303, ResourceStrings.Get(1651075987));
            builder.AddAttribute(304, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651087912));
            builder.OpenElement(305, ResourceStrings.Get(1651075987));
            builder.OpenElement(306, ResourceStrings.Get(1651076514));
            builder.AddAttribute(307, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651087975));
            builder.OpenComponent<IconComponent>(308);
            builder.AddComponentParameter(309, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651055402));
            builder.AddComponentParameter(310, ResourceStrings.Get(1651076108), 18);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(311, ResourceStrings.Get(1651108228));
            builder.AddMarkupContent(312, ResourceStrings.Get(1651088013));
            builder.AddMarkupContent(313, ResourceStrings.Get(1651087700));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            var count = record.Transcript.Count;
            // Number of oldest entries to hide. It is zero when the full transcript was requested
            // or there are 50 or fewer entries, and the excess otherwise. For example, 73 entries
            // give 23 hidden and render indices 23 to 72; exactly 50 give 0.
            var hidden = showFullTranscript || count <= 50 ? 0 : count - 50;
            // The show-all button appears only when something is hidden and states how many
            // entries are hidden. The suffix after the number is empty when exactly one is hidden.
            // ShowFullTranscript handles the click.
            if (hidden > 0)
            {
                builder.OpenElement(314, ResourceStrings.Get(1651075815));
                builder.AddAttribute(315, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651087861));
                builder.AddAttribute(316, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, ShowFullTranscript));
                builder.OpenComponent<IconComponent>(317);
                builder.AddComponentParameter(318, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651087828));
                builder.AddComponentParameter(319, ResourceStrings.Get(1651076108), 12);
                builder.CloseComponent();
                builder.AddMarkupContent(320, ResourceStrings.Get(1651108228));
                builder.AddContent(321, hidden);
                builder.AddContent(322, ResourceStrings.Get(1651087819));
                builder.AddContent(323, hidden == 1 ? string.Empty : ResourceStrings.Get(1651107590));
                builder.AddMarkupContent(324, ResourceStrings.Get(1651087423));
                builder.CloseElement();
            }
            // Starting at hidden renders only the tail. TranscriptEntryView reuses sequence 325
            // for each entry.
            for (var index = hidden; index < count; index++)
            {
                builder.OpenComponent<TranscriptEntryView>(325);
                builder.AddComponentParameter(326, ResourceStrings.Get(1651087454), record.Transcript[index]);
                builder.CloseComponent();
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the audio diagnostics panel. Optional meters appear first, controlled by the
    /// appearance settings. Then comes one block per source, Microphone before System. Each block
    /// shows capture counters, the level report or a placeholder when there is none, the dropped
    /// count and the last capture error.
    /// </summary>
    private void BuildAudioPanel(RenderTreeBuilder builder, SessionController controller)
    {
        // Settings are read on every render, so changing the meters option takes effect on the
        // next render without reloading the page.
        if (Settings.GetCurrent().Appearance.ShowAudioMeters)
        {
            builder.OpenComponent<AudioMetersView>(330);
            builder.CloseComponent();
        }
        builder.OpenElement(331, ResourceStrings.Get(1651087496));
        builder.AddAttribute(332, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651087610));
        builder.OpenElement(333, ResourceStrings.Get(1651087590));
        builder.AddAttribute(334, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651087568));
        builder.OpenComponent<IconComponent>(335);
        builder.AddComponentParameter(336, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651089233));
        builder.AddComponentParameter(337, ResourceStrings.Get(1651076108), 12);
        builder.CloseComponent();
        builder.AddMarkupContent(338, ResourceStrings.Get(1651108112));
        builder.AddMarkupContent(339, ResourceStrings.Get(1651089216));
        builder.OpenComponent<IconComponent>(340);
        builder.AddComponentParameter(341, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651113195));
        builder.AddComponentParameter(342, ResourceStrings.Get(1651076108), 12);
        builder.AddComponentParameter(343, ResourceStrings.Get(1651076219), ResourceStrings.Get(1651089309));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(344, ResourceStrings.Get(1651089350));
        builder.OpenElement(345, ResourceStrings.Get(1651075987));
        builder.AddAttribute(346, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651088929));
        // A fresh array on each render fixes the two sources and their display order. Sequence
        // numbers 347 to 399 repeat for both sources.
        foreach (var source in new[] { AudioSource.Microphone, AudioSource.System })
        {
            // GetLevelReport may return null, which selects the placeholder branch below instead
            // of the device, state and level details.
            var report = GetLevelReport(source);
            var status = controller.GetAudioStatus(source);
            var isMicrophone = source == AudioSource.Microphone;
            builder.OpenElement(347, ResourceStrings.Get(1651075987));
            builder.AddAttribute(348, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651088926));
            builder.OpenElement(349, ResourceStrings.Get(1651075987));
            builder.AddAttribute(350, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651076331));
            builder.OpenComponent<IconComponent>(351);
            builder.AddComponentParameter(352, ResourceStrings.Get(1651076137), isMicrophone ? ResourceStrings.Get(1651055402) : ResourceStrings.Get(1651055198));
            builder.AddComponentParameter(353, ResourceStrings.Get(1651076108), 12);
            builder.AddComponentParameter(354, ResourceStrings.Get(1651076219), isMicrophone ? ResourceStrings.Get(1651053361) : ResourceStrings.Get(1651089016));
            builder.CloseComponent();
            builder.AddMarkupContent(355, ResourceStrings.Get(1651088978));
            builder.OpenElement(356, ResourceStrings.Get(1651076514));
            builder.AddAttribute(357, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651089087));
            builder.AddContent(358, isMicrophone ? ResourceStrings.Get(1651089141) : ResourceStrings.Get(1651089038));
            builder.CloseElement();
            builder.AddMarkupContent(359, ResourceStrings.Get(1651088978));
            builder.OpenElement(360, ResourceStrings.Get(1651076514));
            builder.AddAttribute(361, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651089123));
            // The counters are written as captured, processed and pending, with resource strings
            // between them.
            builder.AddContent(362, status.GetCapturedCount());
            builder.AddContent(363, ResourceStrings.Get(1651089097));
            builder.AddContent(364, status.GetProcessedCount());
            builder.AddContent(365, ResourceStrings.Get(1651088699));
            builder.AddContent(366, status.GetPendingCount());
            builder.AddMarkupContent(367, ResourceStrings.Get(1651088676));
            builder.CloseElement();
            builder.CloseElement();
            // The placeholder branch still shows the counters above and the dropped count and
            // error below; only the device, state and level lines are replaced.
            if (report is null)
            {
                builder.AddMarkupContent(368, ResourceStrings.Get(1651088763));
            }
            else
            {
                builder.OpenElement(369, ResourceStrings.Get(1651055949));
                builder.AddAttribute(370, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651088816));
                builder.AddContent(371, report.GetDeviceName());
                builder.CloseElement();
                builder.AddMarkupContent(372, ResourceStrings.Get(1651088978));
                builder.OpenElement(373, ResourceStrings.Get(1651055949));
                // The attribute value is a shared base string plus one of two suffixes chosen by
                // IsCapturing. The level line below uses the same pattern with IsClipping.
                builder.AddAttribute(374, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651088799) + (report.IsCapturing() ? ResourceStrings.Get(1651076186) : ResourceStrings.Get(1651086414)));
                builder.AddContent(375, report.GetStateText());
                if (report.IsCapturing())
                {
                    builder.AddMarkupContent(376, ResourceStrings.Get(1651088865));
                }
                else
                {
                    builder.AddMarkupContent(377, ResourceStrings.Get(1651088834));
                }
                builder.CloseElement();
                builder.AddMarkupContent(378, ResourceStrings.Get(1651088978));
                builder.OpenElement(379, ResourceStrings.Get(1651055949));
                builder.AddAttribute(380, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651088799) + (report.IsClipping() ? ResourceStrings.Get(1651053102) : ResourceStrings.Get(1651088429)));
                builder.AddMarkupContent(381, ResourceStrings.Get(1651088384));
                // Level and peak are scaled to percent before formatting. A level of 0.42 becomes
                // 42 and then goes through the resource format string.
                builder.AddContent(382, (report.GetLevel() * 100d).ToString(ResourceStrings.Get(1651071000)));
                builder.AddMarkupContent(383, ResourceStrings.Get(1651088474));
                builder.AddContent(384, (report.GetPeak() * 100d).ToString(ResourceStrings.Get(1651071000)));
                builder.AddMarkupContent(385, ResourceStrings.Get(1651088458));
                // Gain is shown only above 1.05. Values such as 1.0 or exactly 1.05 are hidden,
                // while 1.2 is shown.
                if (report.GetGain() > 1.05)
                {
                    builder.OpenElement(386, ResourceStrings.Get(1651076514));
                    builder.AddMarkupContent(387, ResourceStrings.Get(1651088560));
                    builder.AddContent(388, report.GetGain().ToString(ResourceStrings.Get(1651088548)));
                    builder.AddContent(389, ResourceStrings.Get(1651088530));
                    builder.CloseElement();
                }
                // Clipping adds markup both inside the level line and as a separate line after it.
                if (report.IsClipping())
                {
                    builder.AddMarkupContent(390, ResourceStrings.Get(1651088538));
                }
                builder.CloseElement();
                if (report.IsClipping())
                {
                    builder.AddMarkupContent(391, ResourceStrings.Get(1651088633));
                }
            }
            // The dropped count and the last error render in both branches, whether or not a level
            // report exists.
            if (status.GetDroppedCount() > 0)
            {
                builder.OpenElement(392, ResourceStrings.Get(1651055949));
                builder.AddAttribute(393, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651082233));
                builder.AddContent(394, status.GetDroppedCount());
                builder.AddMarkupContent(395, ResourceStrings.Get(1651082176));
                builder.CloseElement();
            }
            var lastError = status.GetLastError();
            if (!string.IsNullOrEmpty(lastError))
            {
                builder.OpenElement(396, ResourceStrings.Get(1651055949));
                builder.AddAttribute(397, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651081855));
                builder.AddMarkupContent(398, ResourceStrings.Get(1651081904));
                builder.AddContent(399, lastError);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the composer. It has two mode buttons whose active state compares pendingMode with
    /// two resource keys, an input two-way bound to composer with a key-down handler, and a send
    /// button that is disabled while the draft is blank.
    /// </summary>
    private void BuildComposer(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(400, ResourceStrings.Get(1651108887));
        builder.OpenElement(401, ResourceStrings.Get(1651075987));
        builder.AddAttribute(402, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651081867));
        builder.AddMarkupContent(403, ResourceStrings.Get(1651081963));
        builder.OpenElement(404, ResourceStrings.Get(1651075815));
        builder.AddAttribute(405, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651081498));
        // The two mode buttons set the same state attribute from opposite comparisons. When
        // pendingMode equals neither key, neither button is marked.
        builder.AddAttribute(406, ResourceStrings.Get(1651109352), pendingMode == ResourceStrings.Get(1651107361));
        builder.AddAttribute(407, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, SelectPrimaryMode));
        builder.AddMarkupContent(408, ResourceStrings.Get(1651081598));
        builder.CloseElement();
        builder.AddMarkupContent(409, ResourceStrings.Get(1651108361));
        builder.OpenElement(410, ResourceStrings.Get(1651075815));
        builder.AddAttribute(411, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651081498));
        builder.AddAttribute(412, ResourceStrings.Get(1651109352), pendingMode == ResourceStrings.Get(1651107807));
        builder.AddAttribute(413, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, SelectSecondaryMode));
        builder.AddMarkupContent(414, ResourceStrings.Get(1651081660));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(415, ResourceStrings.Get(1651108887));
        builder.OpenElement(416, ResourceStrings.Get(1651075987));
        builder.AddAttribute(417, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651081698));
        builder.OpenElement(418, ResourceStrings.Get(1651081683));
        builder.AddAttribute(419, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651081695));
        // The input's attribute value switches with pendingMode between two resource strings.
        builder.AddAttribute(420, ResourceStrings.Get(1651081266), pendingMode == ResourceStrings.Get(1651107807) ? ResourceStrings.Get(1651081335) : ResourceStrings.Get(1651081248));
        builder.AddAttribute(421, ResourceStrings.Get(1651081286), EventCallback.Factory.Create<KeyboardEventArgs>(this, OnComposerKeyDown));
        // This is the standard Blazor binding pair: the formatted current value plus a binder
        // event that calls SetComposer. SetUpdatesAttributeName tells the renderer which attribute
        // that event updates, so the diff does not overwrite what the user has typed.
        builder.AddAttribute(422, ResourceStrings.Get(1651071671), BindConverter.FormatValue(composer));
        builder.AddAttribute(423, ResourceStrings.Get(1651081398), EventCallback.Factory.CreateBinder(this, SetComposer, composer));
        builder.SetUpdatesAttributeName(ResourceStrings.Get(1651071671));
        builder.CloseElement();
        builder.AddMarkupContent(424, ResourceStrings.Get(1651108361));
        builder.OpenElement(425, ResourceStrings.Get(1651075815));
        builder.AddAttribute(426, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651081376));
        builder.AddAttribute(427, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, SubmitDraftAsync));
        // Disabled while composer is empty or whitespace. SubmitDraftAsync repeats the check after
        // trimming, because the key-down path bypasses this button.
        builder.AddAttribute(428, ResourceStrings.Get(1651110979), string.IsNullOrWhiteSpace(composer));
        builder.OpenComponent<IconComponent>(429);
        // The send icon follows the mode, using the same key comparison as the input attribute
        // above.
        builder.AddComponentParameter(430, ResourceStrings.Get(1651076137), pendingMode == ResourceStrings.Get(1651107807) ? ResourceStrings.Get(1651086206) : ResourceStrings.Get(1651081366));
        builder.AddComponentParameter(431, ResourceStrings.Get(1651076108), 14);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the sidebar. It holds one button per quick action of the current playbook and a
    /// selector listing every catalog playbook, bound to selectedApplyPlaybookId.
    /// </summary>
    private void BuildQuickActionsSidebar(RenderTreeBuilder builder)
    {
        builder.OpenElement(432, ResourceStrings.Get(1651081373));
        builder.AddAttribute(433, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651081358));
        builder.OpenElement(434, ResourceStrings.Get(1651075987));
        builder.AddAttribute(435, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651081423));
        builder.AddMarkupContent(436, ResourceStrings.Get(1651083008));
        // Unlike the empty-state list in the exchanges panel, this loop shows every quick action
        // with no limit.
        foreach (var action in CurrentPlaybook().QuickActions)
        {
            builder.OpenElement(437, ResourceStrings.Get(1651075815));
            builder.AddAttribute(438, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651083080));
            builder.AddAttribute(439, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, () => RunQuickActionAsync(action)));
            // Quick-action buttons are disabled only when the session is neither running nor in
            // review mode.
            builder.AddAttribute(440, ResourceStrings.Get(1651110979), !IsSessionRunning() && !IsReviewMode());
            builder.OpenComponent<IconComponent>(441);
            builder.AddComponentParameter(442, ResourceStrings.Get(1651076137), action.Icon);
            builder.AddComponentParameter(443, ResourceStrings.Get(1651076108), 12);
            builder.CloseComponent();
            builder.AddMarkupContent(444, ResourceStrings.Get(1651108361));
            builder.AddContent(445, action.Label);
            builder.CloseElement();
        }
        builder.OpenElement(446, ResourceStrings.Get(1651075987));
        builder.AddAttribute(447, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651083196));
        builder.AddMarkupContent(448, ResourceStrings.Get(1651083248));
        builder.OpenElement(449, ResourceStrings.Get(1651082812));
        builder.AddAttribute(450, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651082793));
        // Same binding pattern as the composer: the formatted value plus a binder event that
        // passes the chosen option's value to SetApplyPlaybookAsync.
        builder.AddAttribute(451, ResourceStrings.Get(1651071671), BindConverter.FormatValue(selectedApplyPlaybookId));
        builder.AddAttribute(452, ResourceStrings.Get(1651082870), EventCallback.Factory.CreateBinder(this, SetApplyPlaybookAsync, selectedApplyPlaybookId));
        builder.SetUpdatesAttributeName(ResourceStrings.Get(1651071671));
        // One option per catalog item, with Id as the option value, so a selection maps straight
        // back to a playbook Id.
        foreach (PersonaPreset playbook in PlaybookCatalog.GetItems())
        {
            builder.OpenElement(453, ResourceStrings.Get(1651082849));
            builder.AddAttribute(454, ResourceStrings.Get(1651071671), playbook.Id);
            builder.AddContent(455, playbook.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes to session and device events first. It then loads settings and refreshes the
    /// catalog before any FindItem call, because the default playbook Id comes from the loaded
    /// settings. RequestedPlaybookId takes precedence over that default, and the result is
    /// normalised through FindItem(...).Id. The apply selector starts at the active record's
    /// playbook when a session already exists, and at the selected playbook otherwise. isLoading is
    /// cleared last, so renders during the awaits stay on the loading markup.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        SessionManager.StateChanged += OnSessionChanged;
        DeviceMonitor.SubscribeDeviceChanged(OnDeviceCommand);
        await Settings.LoadAsync(CancellationToken.None);
        await PlaybookCatalog.RefreshAsync(CancellationToken.None);
        // Key availability is checked once here for two resource-named keys, and the results are
        // stored in the readiness flags.
        hasChatKey = await Keys.IsAvailableAsync(ResourceStrings.Get(1651076003), CancellationToken.None);
        hasTranscriptionKey = await Keys.IsAvailableAsync(ResourceStrings.Get(1651111906), CancellationToken.None);
        // The out value is discarded; only the readiness result is kept.
        isSpeechModelReady = Transcriber.IsModelReady(out _);
        selectedPlaybookId = PlaybookCatalog.FindItem(RequestedPlaybookId ?? Settings.GetCurrent().DefaultPlaybookId).Id;
        selectedApplyPlaybookId = GetController().GetActiveRecord()?.PlaybookId ?? selectedPlaybookId;
        isLoading = false;
    }

    /// <summary>
    /// Runs after each render. Both scroll checks share one throttle reading taken before either
    /// scroll, and only the exchange-list scroll restarts scrollWatch. A request arriving within
    /// 180 ms of the last restart stays pending. For example, at 120 ms both flags remain set and
    /// are retried on a later render once 180 ms have passed.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (disposed)
        {
            return;
        }

        var throttled = scrollWatch.ElapsedMilliseconds < 180L;
        if (scrollExchangesPending && !throttled)
        {
            // The flag is cleared and the watch restarted before the await. A render that
            // completes during the JavaScript call then finds no pending exchange scroll.
            scrollExchangesPending = false;
            scrollWatch.Restart();
            await ScrollToBottomIfNearAsync(exchangeListElement);
        }

        if (scrollTranscriptPending && !throttled)
        {
            scrollTranscriptPending = false;
            await ScrollToBottomIfNearAsync(transcriptElement);
        }
    }

    /// <summary>
    /// Scrolls the transcript by calling a JavaScript function with the direction, which is -1 or 1
    /// from HandleDeviceCommandAsync. A JSException from the script is swallowed, so a device
    /// command does not fail its caller.
    /// </summary>
    private async Task ScrollTranscriptAsync(int direction)
    {
        try
        {
            await JS.InvokeVoidAsync(ResourceStrings.Get(1651107749), direction);
        }
        catch (JSException)
        {
        }
    }

    /// <summary>
    /// Asks one JavaScript function whether the element is within 220 of the bottom. Only if it
    /// returns true does it call a second function with the element and false. JSException and
    /// InvalidOperationException are swallowed, so a failed interop call simply skips the scroll.
    /// </summary>
    private async Task ScrollToBottomIfNearAsync(ElementReference element)
    {
        try
        {
            if (await JS.InvokeAsync<bool>(ResourceStrings.Get(1651107713), element, 220))
            {
                await JS.InvokeVoidAsync(ResourceStrings.Get(1651107837), element, false);
            }
        }
        catch (JSException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Reloads the profile and, when one is returned and a session is active, applies its built
    /// context through SessionManager. Re-entry and unsupported sources return at once. The busy
    /// flag is set and a render requested before the await, so the button shows its busy state
    /// during the load. Any exception is stored in the controller's ErrorMessage, and the finally
    /// block clears the flag and re-renders whether the load succeeded or failed.
    /// </summary>
    private async Task RefreshProfileAsync()
    {
        if (isRefreshingProfile || !ProfileSource.IsSupported())
        {
            return;
        }

        isRefreshingProfile = true;
        StateHasChanged();
        try
        {
            try
            {
                var profile = await ProfileSource.LoadProfileAsync(CancellationToken.None);
                // A null profile or a missing active record leaves the session untouched and
                // records no error.
                if (profile is not null && SessionManager.GetController().GetActiveRecord() is not null)
                {
                    await SessionManager.ApplyProfileAsync(profile.BuildContext(), CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is kept here, unlike StartSessionAsync, which keeps
                // the full ToString text.
                SessionManager.GetController().ErrorMessage = ex.Message;
            }
        }
        finally
        {
            isRefreshingProfile = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sends the trimmed draft. A blank draft returns without touching composer. The field is
    /// cleared before the await, so a second key press or click during the send sees an empty draft
    /// and returns. Secondary mode calls SendAsync(text, true); otherwise the three-argument
    /// overload is used with a resource label and false. Both scroll flags are set afterwards so
    /// OnAfterRenderAsync can scroll both lists on a following render.
    /// </summary>
    private async Task SubmitDraftAsync()
    {
        var text = composer.Trim();
        if (text.Length == 0)
        {
            return;
        }

        composer = string.Empty;
        if (pendingMode == ResourceStrings.Get(1651107807))
        {
            await SessionManager.SendAsync(text, true);
        }
        else
        {
            await SessionManager.SendAsync(text, ResourceStrings.Get(1651107781), false);
        }

        scrollExchangesPending = true;
        scrollTranscriptPending = true;
    }

    /// <summary>
    /// Sends the action's prompt with its label through the same three-argument SendAsync overload
    /// as the primary composer mode. No scroll flags are set here.
    /// </summary>
    private async Task RunQuickActionAsync(QuickAction action)
    {
        await SessionManager.SendAsync(action.Prompt, action.Label, false);
    }

    /// <summary>
    /// Stops the session, then clears isPaused so a later session starts unpaused.
    /// </summary>
    private async Task StopSessionAsync()
    {
        await SessionManager.StopAsync();
        isPaused = false;
    }

    /// <summary>
    /// Maps device commands to page actions. ScrollUp and ScrollDown scroll the transcript by -1
    /// and 1, and Refresh runs RefreshProfileAsync with its usual guards. Any other command value
    /// falls through the switch and does nothing.
    /// </summary>
    private async Task HandleDeviceCommandAsync(DeviceCommand command)
    {
        switch (command)
        {
            case DeviceCommand.ScrollUp:
                await ScrollTranscriptAsync(-1);
                break;
            case DeviceCommand.ScrollDown:
                await ScrollTranscriptAsync(1);
                break;
            case DeviceCommand.Refresh:
                await RefreshProfileAsync();
                break;
        }
    }

    /// <summary>
    /// Starts a session with the selected playbook. It clears the previous error, makes the apply
    /// selector match the chosen playbook, stores the default through Settings.UpdateAsync with
    /// StoreDefaultPlaybook, resets pause, then starts. Because of this order, the default is
    /// stored even if StartAsync throws, while a failing settings update prevents the start. Any
    /// exception is kept as its full ToString text for the idle view's error block, and
    /// StateHasChanged runs on both paths.
    /// </summary>
    private async Task StartSessionAsync()
    {
        initError = null;
        try
        {
            selectedApplyPlaybookId = selectedPlaybookId;
            await Settings.UpdateAsync(StoreDefaultPlaybook, CancellationToken.None);
            isPaused = false;
            await SessionManager.StartAsync(selectedPlaybookId, CancellationToken.None);
            // The scroll flags are set only after StartAsync returns, so a failed start leaves
            // them unchanged.
            scrollTranscriptPending = true;
            scrollExchangesPending = true;
        }
        catch (Exception ex)
        {
            initError = ex.ToString();
        }

        StateHasChanged();
    }

    /// <summary>
    /// Resets the session through SessionManager, discards any unsent draft and requests both
    /// scrolls so the refreshed lists are brought into view.
    /// </summary>
    private async Task RestartSessionAsync()
    {
        await SessionManager.ResetAsync();
        composer = string.Empty;
        scrollTranscriptPending = true;
        scrollExchangesPending = true;
    }

    /// <summary>
    /// Flips recording. The new value is the negation of the current privacy state. It is written
    /// first to settings as RecordingEnabled and then to PrivacyStore. If the settings update
    /// throws, the privacy state is left unchanged because the second call is never reached.
    /// </summary>
    private async Task ToggleRecordingAsync()
    {
        var enabled = !PrivacyStore.GetState().IsRecording();
        await Settings.UpdateAsync(settings => settings.RecordingEnabled = enabled, CancellationToken.None);
        await PrivacyStore.SetRecordingAsync(enabled, CancellationToken.None);
        StateHasChanged();
    }

    /// <summary>
    /// Submits when the pressed key equals the resource key string and Shift is not held. With
    /// Shift held, the key is left to the input.
    /// </summary>
    private async Task OnComposerKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == ResourceStrings.Get(1651107769) && !e.ShiftKey)
        {
            await SubmitDraftAsync();
        }
    }

    /// <summary>
    /// Marks the component as disposed and detaches the same two handlers attached in
    /// OnInitializedAsync. Without this, the session manager and device monitor would keep calling
    /// into a page that is no longer rendered.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        SessionManager.StateChanged -= OnSessionChanged;
        DeviceMonitor.UnsubscribeDeviceChanged(OnDeviceCommand);
    }
}
