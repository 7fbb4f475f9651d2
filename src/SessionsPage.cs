/*
 * Renders the session history page, which shows a list of past sessions at /sessions and one
 * session's detail at /sessions/{Id}, reading both from the injected IHistoryStore. Each time the
 * route parameters change, OnParametersSetAsync loads either the single record or the summary list
 * into fields, and BuildRenderTree picks a view from those fields. The render tree is built by
 * hand with RenderTreeBuilder. Small helpers open styled elements, icons and count spans at fixed
 * sequence numbers. Every element name, attribute name, class and markup fragment is a resource
 * string looked up by integer id through Text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

[Route("/sessions")]
[Route("/sessions/{Id}")]
public sealed partial class SessionsPage : ComponentBase
{
    /// <summary>
    /// Starts true, so the first render, before any parameters are loaded, shows the loading markup
    /// and not an empty list.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Set only for the short window after a successful clipboard copy; it swaps the copy button's
    /// icon and label.
    /// </summary>
    private bool copied;
    private SessionRecord? session;
    /// <summary>
    /// Starts as an empty array, never null, so the list view can read Count before the first load
    /// finishes.
    /// </summary>
    private IReadOnlyList<SessionSummary> sessions = Array.Empty<SessionSummary>();
    /// <summary>
    /// Holds the text of the filter input; the list view shows it back when no session matches.
    /// </summary>
    private string filterValue = string.Empty;

    [Inject]
    private IJSRuntime JsRuntime { get; set; } = default!;
    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;
    [Inject]
    private IHistoryStore History { get; set; } = default!;

    /// <summary>
    /// Filled from the second route; it stays null on /sessions, which selects the list view.
    /// </summary>
    [Parameter]
    public string? Id { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, Text(1651077023), (RenderFragment)BuildPageTitle);
        builder.CloseComponent();

        // Branch order matters: loading wins over everything, a loaded record shows its detail, an
        // Id with no record shows the not-found view, and no Id shows the list. For example,
        // /sessions/abc whose lookup returns null reaches the third branch.
        if (isLoading)
        {
            builder.AddMarkupContent(3, Text(1651095730));
        }
        else if (Id is not null && session is not null)
        {
            RenderSession(builder, session);
        }
        else if (Id is not null)
        {
            RenderMissingSession(builder);
        }
        else
        {
            RenderSessionList(builder);
        }
    }

    /// <summary>
    /// Runs on every route change between /sessions and /sessions/{Id}, including the navigation
    /// that HandleDeleteAsync triggers.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Clearing both fields before the await means the render Blazor makes while the fetch is
        // pending shows the loading state and not the previous session.
        isLoading = true;
        session = null;

        if (Id is not null)
        {
            // Keeps the Id this call asked for, so it can be compared with Id after the await.
            var id = Id;
            var loaded = await History.GetAsync(id);
            // A fetch that a later route change has overtaken leaves the page to the newer one.
            if (id != Id)
            {
                return;
            }

            session = loaded;
        }
        else
        {
            // The list path has no staleness check; the list is replaced by whichever load
            // finishes.
            sessions = await History.ListAsync();
        }

        isLoading = false;
    }

    /// <summary>
    /// Does nothing without a loaded session; otherwise sends BuildCopyText's output to the
    /// JavaScript function and flips the copy button for a short time if the function returns true.
    /// </summary>
    private async Task HandleCopyAsync()
    {
        if (session is null)
        {
            return;
        }

        try
        {
            // A false result from the script leaves copied unchanged, so the button keeps its
            // normal look.
            if (!await JsRuntime.InvokeAsync<bool>("coderCue.copyText", BuildCopyText(session)))
            {
                return;
            }

            copied = true;
            StateHasChanged();
            // The button shows its copied state for 1800 ms; the manual StateHasChanged calls are
            // needed because these changes happen inside one handler, not at its end.
            await Task.Delay(1800);
            copied = false;
            StateHasChanged();
        }
        catch (JSException)
        {
        }
    }

    /// <summary>
    /// Navigating back to /sessions after the delete clears Id, and that reruns
    /// OnParametersSetAsync, which reloads the list from the store.
    /// </summary>
    private async Task HandleDeleteAsync()
    {
        if (Id is null)
        {
            return;
        }

        await History.DeleteAsync(Id);
        NavigationManager.NavigateTo("/sessions", false);
    }

    /// <summary>
    /// Empties the store, then replaces the local list with an empty array instead of querying the
    /// store again.
    /// </summary>
    private async Task HandleClearAsync()
    {
        await History.ClearAsync();
        sessions = Array.Empty<SessionSummary>();
        StateHasChanged();
    }

    /// <summary>
    /// Each helper call uses a block of sequence numbers: OpenStyled takes two, AddIcon four and
    /// AddCount three. The literal numbers therefore skip ahead, for example AddCount at 36 uses 36
    /// to 38 and the next frame is 39.
    /// </summary>
    private void RenderSession(RenderTreeBuilder builder, SessionRecord current)
    {
        OpenStyled(builder, 4, 1651111217, 1651111202);

        OpenStyled(builder, 6, 1651075987, 1651108046);
        OpenStyled(builder, 8, 1651075815, 1651097570);
        builder.AddAttribute(10, Text(1651075779), Text(1651097536));
        AddClick(builder, 11, GoBack);
        AddIcon(builder, 12, Text(1651097551), 16);
        builder.CloseElement();
        builder.AddMarkupContent(15, Text(1651076561));

        OpenStyled(builder, 16, 1651075987, 1651055939);
        OpenStyled(builder, 18, 1651109802, 1651097122);
        builder.AddContent(20, current.Title);
        builder.CloseElement();
        builder.AddMarkupContent(21, Text(1651053183));

        OpenStyled(builder, 22, 1651075987, 1651109458);
        OpenStyled(builder, 24, 1651076514, 1651109125);
        builder.AddContent(26, current.PlaybookName);
        builder.CloseElement();
        builder.AddMarkupContent(27, Text(1651053354));
        builder.OpenElement(28, Text(1651076514));
        builder.AddContent(29, current.StartedAt.ToString(Text(1651097099)));
        builder.CloseElement();
        builder.AddMarkupContent(30, Text(1651053354));
        builder.AddMarkupContent(31, Text(1651097185));
        builder.OpenElement(32, Text(1651076514));
        builder.AddContent(33, FormatDuration(current.Duration));
        builder.CloseElement();
        builder.AddMarkupContent(34, Text(1651053354));
        builder.AddMarkupContent(35, Text(1651097185));
        AddCount(builder, 36, current.TurnCount, 1651109144);
        builder.AddMarkupContent(39, Text(1651053354));
        builder.AddMarkupContent(40, Text(1651097185));
        AddCount(builder, 41, current.Exchanges.Count, 1651097248);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(44, Text(1651077061));
        OpenStyled(builder, 45, 1651075987, 1651083874);
        OpenStyled(builder, 47, 1651075815, 1651111965);
        AddClick(builder, 49, HandleCopyAsync);
        // string.Empty is not null, so the variant parameter is added whether or not copied is
        // set. The frame layout stays the same across both states.
        AddIcon(builder, 50, Text(copied ? 1651055641 : 1651101385), 13, copied ? Text(1651076186) : string.Empty);
        builder.AddMarkupContent(54, Text(1651053183));
        builder.AddContent(55, Text(copied ? 1651097226 : 1651097235));
        builder.CloseElement();
        builder.AddMarkupContent(56, Text(1651076561));
        OpenStyled(builder, 57, 1651075815, 1651109092);
        AddClick(builder, 59, HandleDeleteAsync);
        AddIcon(builder, 60, Text(1651100735), 13);
        builder.AddMarkupContent(63, Text(1651097335));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        OpenStyled(builder, 64, 1651075987, 1651097282);
        // Each panel uses sequence through sequence+18, so this one takes 66 to 84 and the next
        // one 86 to 104, ending just before RenderMissingSession's 105.
        RenderPanel<TranscriptEntryView, TranscriptSegment>(builder, 66, 1651096855, 1651111514, 1651086414, 1651096897, 1651096970, 1651097046, 1651087454, current.Transcript.Count, current.Transcript);
        builder.AddMarkupContent(85, Text(1651077061));
        RenderPanel<ExchangeRow, Exchange>(builder, 86, 1651085583, 1651049497, 1651053361, 1651096577, 1651085471, 1651096647, 1651070635, current.Exchanges.Count, current.Exchanges);
        builder.CloseElement();
    }

    /// <summary>
    /// Draws a panel with a header showing an icon, a heading and count, and a body that shows
    /// either the empty-text markup or one TView component per item. Each item is passed in through
    /// the component parameter named by itemParameter.
    /// </summary>
    private static void RenderPanel<TView, TItem>(RenderTreeBuilder builder, int sequence, int panelStyle, int iconName, int iconVariant, int heading, int bodyStyle, int emptyText, int itemParameter, int count, IEnumerable<TItem> items)
        where TView : IComponent
    {
        OpenStyled(builder, sequence, 1651111163, panelStyle);
        OpenStyled(builder, sequence + 2, 1651075987, 1651085675);
        AddIcon(builder, sequence + 4, Text(iconName), 14, Text(iconVariant));
        builder.AddMarkupContent(sequence + 8, Text(1651053183));
        builder.AddMarkupContent(sequence + 9, Text(heading));
        OpenStyled(builder, sequence + 10, 1651076514, 1651085787);
        builder.AddContent(sequence + 12, count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 13, Text(1651076561));

        OpenStyled(builder, sequence + 14, 1651075987, bodyStyle);
        // The empty message depends on the count argument, not on items, so callers must pass a
        // count that matches the sequence.
        if (count == 0)
        {
            builder.AddMarkupContent(sequence + 16, Text(emptyText));
        }
        else
        {
            foreach (var item in items)
            {
                // Every item reuses the same sequence numbers, and no key is set, so the renderer
                // matches the components by their position in the loop.
                builder.OpenComponent<TView>(sequence + 17);
                builder.AddComponentParameter(sequence + 18, Text(itemParameter), item);
                builder.CloseComponent();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence numbers 105 to 115 and offers a button that runs ReturnToList.
    /// </summary>
    private void RenderMissingSession(RenderTreeBuilder builder)
    {
        OpenStyled(builder, 105, 1651111217, 1651111202);
        builder.AddMarkupContent(107, Text(1651096827));
        OpenStyled(builder, 108, 1651075815, 1651090321);
        AddClick(builder, 110, ReturnToList);
        AddIcon(builder, 111, Text(1651097551), 14);
        builder.AddMarkupContent(114, Text(1651090416));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(115, Text(1651090397));
    }

    /// <summary>
    /// Uses sequence numbers 116 to 177: a header with the count and TotalWordCount summary, the
    /// filter input and clear button, then an empty state, a no-match message or the cards.
    /// </summary>
    private void RenderSessionList(RenderTreeBuilder builder)
    {
        OpenStyled(builder, 116, 1651111217, 1651111202);
        builder.OpenElement(118, Text(1651075987));
        builder.AddMarkupContent(119, Text(1651090016));
        OpenStyled(builder, 120, 1651055949, 1651090091);
        // The summary line depends on the full list, not on the filtered one.
        if (sessions.Count == 0)
        {
            builder.AddMarkupContent(122, Text(1651090056));
        }
        else
        {
            builder.OpenElement(123, Text(1651076514));
            builder.AddContent(124, sessions.Count);
            builder.AddMarkupContent(125, Text(1651089717));
            builder.AddContent(126, TotalWordCount.ToString(Text(1651111546)));
            builder.AddContent(127, Text(1651089704));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(128, Text(1651077061));
        OpenStyled(builder, 129, 1651075987, 1651083874);
        OpenStyled(builder, 131, 1651075987, 1651089666);
        AddIcon(builder, 133, Text(1651089677), 14, Text(1651089790));
        builder.AddMarkupContent(137, Text(1651053183));
        OpenStyled(builder, 138, 1651081683, 1651089836);
        builder.AddAttribute(140, Text(1651081266), Text(1651089806));
        // Together with the binder and SetUpdatesAttributeName, these lines form the usual two-way
        // binding: the attribute holds the formatted filterValue, and its event writes back
        // through SetFilterValue.
        builder.AddAttribute(141, Text(1651071671), BindConverter.FormatValue(filterValue));
        builder.AddAttribute(142, Text(1651081398), EventCallback.Factory.CreateBinder(this, SetFilterValue, filterValue));
        builder.SetUpdatesAttributeName(Text(1651071671));
        builder.CloseElement();
        builder.CloseElement();
        // The clear button appears only when there is something to clear.
        if (sessions.Count > 0)
        {
            OpenStyled(builder, 143, 1651075815, 1651111965);
            AddClick(builder, 145, HandleClearAsync);
            AddIcon(builder, 146, Text(1651100735), 13);
            builder.AddMarkupContent(149, Text(1651089873));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        OpenStyled(builder, 150, 1651075987, 1651099378);
        // An empty store shows the empty state even when filter text is present; the no-match
        // message applies only when sessions exist but FilteredSessions yields none.
        if (sessions.Count == 0)
        {
            OpenStyled(builder, 152, 1651075987, 1651089451);
            OpenStyled(builder, 154, 1651075987, 1651089420);
            OpenStyled(builder, 156, 1651076514, 1651087124);
            AddIcon(builder, 158, Text(1651052769), 20);
            builder.CloseElement();
            builder.AddMarkupContent(161, Text(1651053354));
            builder.AddMarkupContent(162, Text(1651089515));
            builder.AddMarkupContent(163, Text(1651089562));
            builder.OpenElement(164, Text(1651075517));
            builder.AddAttribute(165, Text(1651075493), Text(1651077099));
            builder.AddAttribute(166, Text(1651075993), Text(1651091276));
            AddIcon(builder, 167, Text(1651059663), 13);
            builder.AddMarkupContent(170, Text(1651094654));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!FilteredSessions.Any())
        {
            OpenStyled(builder, 171, 1651055949, 1651091354);
            builder.AddMarkupContent(173, Text(1651091442));
            builder.AddContent(174, filterValue);
            builder.AddMarkupContent(175, Text(1651091423));
            builder.CloseElement();
        }
        else
        {
            OpenStyled(builder, 176, 1651075987, 1651053781);
            foreach (var entry in FilteredSessions)
            {
                RenderSessionCard(builder, entry);
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Each card is a link whose attribute value is a resource prefix followed by the entry's Id.
    /// It holds the title, playbook name, turn, exchange and word counts, duration and start time,
    /// with sequence numbers 178 to 226.
    /// </summary>
    private void RenderSessionCard(RenderTreeBuilder builder, SessionSummary entry)
    {
        builder.OpenElement(178, Text(1651075517));
        builder.AddAttribute(179, Text(1651075493), Text(1651106134) + entry.Id);
        builder.AddAttribute(180, Text(1651075993), Text(1651091402));
        OpenStyled(builder, 181, 1651076514, 1651090950);
        AddIcon(builder, 183, Text(1651061457), 15);
        builder.CloseElement();
        builder.AddMarkupContent(186, Text(1651091118));

        OpenStyled(builder, 187, 1651075987, 1651112019);
        OpenStyled(builder, 189, 1651075987, 1651091087);
        builder.AddContent(191, entry.Title);
        builder.CloseElement();
        builder.AddMarkupContent(192, Text(1651056006));
        OpenStyled(builder, 193, 1651075987, 1651091137);
        builder.OpenElement(195, Text(1651076514));
        builder.AddContent(196, entry.PlaybookName);
        builder.CloseElement();
        builder.AddMarkupContent(197, Text(1651055727));
        builder.AddMarkupContent(198, Text(1651090698));
        AddCount(builder, 199, entry.TurnCount, 1651109144);
        builder.AddMarkupContent(202, Text(1651055727));
        builder.AddMarkupContent(203, Text(1651090698));
        AddCount(builder, 204, entry.ExchangeCount, 1651097248);
        builder.AddMarkupContent(207, Text(1651055727));
        builder.AddMarkupContent(208, Text(1651090698));
        AddCount(builder, 209, entry.WordCount.ToString(Text(1651111546)), 1651090865);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(212, Text(1651091118));
        OpenStyled(builder, 213, 1651075987, 1651106038);
        OpenStyled(builder, 215, 1651075987, 1651090850);
        builder.AddContent(217, FormatDuration(entry.Duration));
        builder.CloseElement();
        builder.AddMarkupContent(218, Text(1651056006));
        OpenStyled(builder, 219, 1651075987, 1651107643);
        builder.AddContent(221, entry.StartedAt.ToString(Text(1651107603)));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(222, Text(1651091118));
        AddIcon(builder, 223, Text(1651113195), 15, Text(1651090827));
        builder.CloseElement();
    }

    /// <summary>
    /// Both overloads create the EventCallback with this component as receiver, so Blazor
    /// re-renders the page once the handler finishes, and for the Task overload also once it first
    /// yields.
    /// </summary>
    private void AddClick(RenderTreeBuilder builder, int sequence, Action handler)
    {
        builder.AddAttribute(sequence, Text(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, handler));
    }

    private void AddClick(RenderTreeBuilder builder, int sequence, Func<Task> handler)
    {
        builder.AddAttribute(sequence, Text(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, handler));
    }

    /// <summary>
    /// Opens an element at sequence and sets its class-like attribute at sequence+1; the caller
    /// must close the element.
    /// </summary>
    private static void OpenStyled(RenderTreeBuilder builder, int sequence, int element, int style)
    {
        builder.OpenElement(sequence, Text(element));
        builder.AddAttribute(sequence + 1, Text(1651075993), Text(style));
    }

    /// <summary>
    /// Reserves sequence through sequence+3; the variant parameter is added only when a non-null
    /// variant is passed.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size, string? variant = null)
    {
        builder.OpenComponent<IconComponent>(sequence);
        builder.AddComponentParameter(sequence + 1, Text(1651076137), name);
        builder.AddComponentParameter(sequence + 2, Text(1651076108), size);
        if (variant is not null)
        {
            builder.AddComponentParameter(sequence + 3, Text(1651076219), variant);
        }
        builder.CloseComponent();
    }

    /// <summary>
    /// Writes the value followed by a suffix resource string inside one span-like element, using
    /// sequence to sequence+2.
    /// </summary>
    private static void AddCount(RenderTreeBuilder builder, int sequence, object value, int suffix)
    {
        builder.OpenElement(sequence, Text(1651076514));
        builder.AddContent(sequence + 1, value);
        builder.AddContent(sequence + 2, Text(suffix));
        builder.CloseElement();
    }

    /// <summary>
    /// Every id used on this page goes through ResourceStrings.Get.
    /// </summary>
    private static string Text(int id) => ResourceStrings.Get(id);
}
