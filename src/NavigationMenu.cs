/*
 * Renders a navigation menu whose layout switches on Compact. It has a header button holding a
 * LoadingSpinner, three sections of NavLink items whose child content comes from separate fragment
 * methods, and a footer. In compact mode the footer shows a connection dot and a privacy icon;
 * otherwise it shows connection status, the configured AI model and privacy banners. Connection
 * and privacy state are read on every render from _isConnected and the Privacy service.
 * OnInitializedAsync subscribes to settings, voice-session and privacy events, Dispose removes
 * those handlers, and both lifecycle methods load chat key state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
#nullable enable
public sealed partial class NavigationMenu : ComponentBase, IDisposable
{
    /// <summary>
    /// Read at render time to choose the connection dot's class suffix, the compact tooltip suffix
    /// and the status label, so a new value shows on the next render.
    /// </summary>
    private bool _isConnected;
    private NavigationManager _navigation;
    private VoiceSession _voiceSession;
    private IPrivacyStore _privacy;
    private IKeyStore _keys;
    private ISettingsStore _settings;

    /// <summary>
    /// The default false gives the full layout with section headings, status text, model name and
    /// banners; true drops these and uses the compact footer.
    /// </summary>
    [Parameter]
    public bool Compact { get; set; } = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Resource strings used more than once are fetched once here and reused as element,
        // attribute and parameter names below.
        string container = ResourceStrings.Get(1651075987);
        string classAttribute = ResourceStrings.Get(1651075993);
        string control = ResourceStrings.Get(1651075517);
        string targetAttribute = ResourceStrings.Get(1651075493);
        string hintAttribute = ResourceStrings.Get(1651075779);
        string inline = ResourceStrings.Get(1651076514);
        string childContent = ResourceStrings.Get(1651077023);
        string linkSpacer = ResourceStrings.Get(1651077106);
        string sectionSpacer = ResourceStrings.Get(1651077061);
        string iconName = ResourceStrings.Get(1651076137);
        string iconSize = ResourceStrings.Get(1651076108);
        string iconStyle = ResourceStrings.Get(1651076219);

        // Header with the spinner button
        builder.OpenElement(0, container);
        builder.AddAttribute(1, classAttribute, ResourceStrings.Get(1651075422));
        builder.OpenElement(2, control);
        // AddAttribute with only a name adds a boolean attribute set to true, so the attribute
        // appears with no value.
        builder.AddAttribute(3, targetAttribute);
        // The class has three parts: a fixed prefix, a middle piece chosen by Compact and a fixed
        // suffix, so flipping Compact changes only the middle.
        builder.AddAttribute(4, classAttribute,
            ResourceStrings.Get(1651075472) + (Compact ? ResourceStrings.Get(1651075582) : ResourceStrings.Get(1651075571)) + ResourceStrings.Get(1651075540));
        builder.AddAttribute(5, hintAttribute, ResourceStrings.Get(1651077642));
        // No parameters are passed, so the spinner's own Size default and a false Flat apply.
        builder.OpenComponent<LoadingSpinner>(6);
        builder.CloseComponent();
        // Optional frames keep fixed sequence numbers (7, 13, 41, 76). When Compact flips, the
        // differ can then insert or remove just that frame without disturbing its siblings.
        if (!Compact)
            builder.AddMarkupContent(7, ResourceStrings.Get(1651075113));
        builder.CloseElement();
        // AddMarkupContent inserts the resource string as raw markup, not as escaped text.
        builder.AddMarkupContent(8, ResourceStrings.Get(1651075656));

        // Link sections
        builder.OpenElement(9, ResourceStrings.Get(1651075270));
        builder.AddAttribute(10, classAttribute,
            ResourceStrings.Get(1651075276) + (Compact ? ResourceStrings.Get(1651076890) : ResourceStrings.Get(1651076911)) + ResourceStrings.Get(1651076865));

        builder.OpenElement(11, container);
        builder.AddAttribute(12, classAttribute, ResourceStrings.Get(1651076877));
        if (!Compact)
            builder.AddMarkupContent(13, ResourceStrings.Get(1651076984));
        builder.OpenElement(14, container);
        builder.AddAttribute(15, classAttribute, ResourceStrings.Get(1651076941));
        builder.OpenComponent<NavLink>(16);
        builder.AddComponentParameter(17, classAttribute, GetNavLinkClass());
        // The first link passes an empty string as its target. It is also the only link given a
        // NavLinkMatch value, All, so it is active only on a full URL match, while the other links
        // keep NavLink's default prefix matching.
        builder.AddComponentParameter(18, targetAttribute, string.Empty);
        builder.AddComponentParameter(19, ResourceStrings.Get(1651077027), NavLinkMatch.All);
        builder.AddComponentParameter(20, hintAttribute, ResourceStrings.Get(1651077039));
        // Child content is a method group cast to RenderFragment, so each link's content method
        // runs with the builder whenever NavLink renders it.
        builder.AddAttribute(21, childContent, (RenderFragment)HomeLinkContent);
        builder.CloseComponent();
        // Sequence numbers jump after each link (21 to 26 here). They only need to stay fixed for
        // each position and rise in source order; they need not be contiguous.
        builder.AddMarkupContent(26, linkSpacer);
        builder.OpenComponent<NavLink>(27);
        builder.AddComponentParameter(28, classAttribute, GetNavLinkClass());
        builder.AddComponentParameter(29, targetAttribute, ResourceStrings.Get(1651077099));
        builder.AddComponentParameter(30, hintAttribute, ResourceStrings.Get(1651077078));
        builder.AddAttribute(31, childContent, (RenderFragment)LiveLinkContent);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, sectionSpacer);

        builder.OpenElement(39, container);
        // The second and third sections share this class resource, and all three inner wrappers
        // share another one.
        builder.AddAttribute(40, classAttribute, ResourceStrings.Get(1651076666));
        if (!Compact)
            builder.AddMarkupContent(41, ResourceStrings.Get(1651076641));
        builder.OpenElement(42, container);
        builder.AddAttribute(43, classAttribute, ResourceStrings.Get(1651076941));
        builder.OpenComponent<NavLink>(44);
        builder.AddComponentParameter(45, classAttribute, GetNavLinkClass());
        builder.AddComponentParameter(46, targetAttribute, ResourceStrings.Get(1651076724));
        builder.AddComponentParameter(47, hintAttribute, ResourceStrings.Get(1651076711));
        builder.AddAttribute(48, childContent, (RenderFragment)PlaybooksLinkContent);
        builder.CloseComponent();
        builder.AddMarkupContent(53, linkSpacer);
        builder.OpenComponent<NavLink>(54);
        builder.AddComponentParameter(55, classAttribute, GetNavLinkClass());
        builder.AddComponentParameter(56, targetAttribute, ResourceStrings.Get(1651076694));
        builder.AddComponentParameter(57, hintAttribute, ResourceStrings.Get(1651076678));
        builder.AddAttribute(58, childContent, (RenderFragment)SourcesLinkContent);
        builder.CloseComponent();
        builder.AddMarkupContent(63, linkSpacer);
        builder.OpenComponent<NavLink>(64);
        builder.AddComponentParameter(65, classAttribute, GetNavLinkClass());
        builder.AddComponentParameter(66, targetAttribute, ResourceStrings.Get(1651076790));
        builder.AddComponentParameter(67, hintAttribute, ResourceStrings.Get(1651076768));
        builder.AddAttribute(68, childContent, (RenderFragment)SessionsLinkContent);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(73, sectionSpacer);

        builder.OpenElement(74, container);
        builder.AddAttribute(75, classAttribute, ResourceStrings.Get(1651076666));
        if (!Compact)
            builder.AddMarkupContent(76, ResourceStrings.Get(1651076754));
        builder.OpenElement(77, container);
        builder.AddAttribute(78, classAttribute, ResourceStrings.Get(1651076941));
        builder.OpenComponent<NavLink>(79);
        builder.AddComponentParameter(80, classAttribute, GetNavLinkClass());
        builder.AddComponentParameter(81, targetAttribute, ResourceStrings.Get(1651076839));
        builder.AddComponentParameter(82, hintAttribute, ResourceStrings.Get(1651076822));
        builder.AddAttribute(83, childContent, (RenderFragment)SettingsLinkContent);
        builder.CloseComponent();
        builder.AddMarkupContent(89, linkSpacer);
        builder.OpenComponent<NavLink>(90);
        builder.AddComponentParameter(91, classAttribute, GetNavLinkClass());
        builder.AddComponentParameter(92, targetAttribute, ResourceStrings.Get(1651076801));
        builder.AddComponentParameter(93, hintAttribute, ResourceStrings.Get(1651076812));
        builder.AddAttribute(94, childContent, (RenderFragment)LicenceLinkContent);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Footer with connection state, model and banners
        if (Compact)
        {
            // The compact footer uses sequence numbers 99 to 113 and the full footer 114 to 149,
            // so the differ treats the two branches as different content and replaces one with the
            // other when Compact flips.
            builder.OpenElement(99, container);
            builder.AddAttribute(100, classAttribute, ResourceStrings.Get(1651076394));

            builder.OpenElement(101, control);
            // Both compact footer buttons and the full footer's status button use the same target
            // resource as the settings link.
            builder.AddAttribute(102, targetAttribute, ResourceStrings.Get(1651076839));
            // The tooltip is a fixed prefix plus a suffix chosen by _isConnected, and the dot's
            // class just below is chosen by the same flag.
            builder.AddAttribute(103, hintAttribute,
                ResourceStrings.Get(1651076435) + (_isConnected ? ResourceStrings.Get(1651076534) : ResourceStrings.Get(1651076417)));
            builder.OpenElement(104, inline);
            builder.AddAttribute(105, classAttribute,
                ResourceStrings.Get(1651076521) + (_isConnected ? ResourceStrings.Get(1651076605) : ResourceStrings.Get(1651076495)));
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(106, ResourceStrings.Get(1651076561));

            builder.OpenElement(107, control);
            builder.AddAttribute(108, targetAttribute, ResourceStrings.Get(1651076839));
            // GetState() is called once per attribute, so tooltip, icon and style each read the
            // state separately and could disagree if it changes between calls.
            builder.AddAttribute(109, hintAttribute,
                Privacy.GetState().IsActive() ? ResourceStrings.Get(1651076154) : ResourceStrings.Get(1651076549));
            builder.OpenComponent<IconComponent>(110);
            builder.AddComponentParameter(111, iconName,
                Privacy.GetState().IsActive() ? ResourceStrings.Get(1651076098) : ResourceStrings.Get(1651076116));
            builder.AddComponentParameter(112, iconSize, 14);
            builder.AddComponentParameter(113, iconStyle,
                Privacy.GetState().IsActive() ? ResourceStrings.Get(1651076186) : ResourceStrings.Get(1651076199));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(114, container);
            builder.AddAttribute(115, classAttribute, ResourceStrings.Get(1651076172));

            builder.OpenElement(116, control);
            builder.AddAttribute(117, targetAttribute, ResourceStrings.Get(1651076839));
            builder.AddAttribute(118, classAttribute, ResourceStrings.Get(1651076248));
            builder.OpenElement(119, container);
            builder.AddAttribute(120, classAttribute, ResourceStrings.Get(1651076331));
            builder.OpenComponent<IconComponent>(121);
            builder.AddComponentParameter(122, iconName, ResourceStrings.Get(1651076293));
            builder.AddComponentParameter(123, iconSize, 13);
            builder.AddComponentParameter(124, iconStyle, ResourceStrings.Get(1651053361));
            builder.CloseComponent();
            builder.AddMarkupContent(125, ResourceStrings.Get(1651053354));
            builder.AddMarkupContent(126, ResourceStrings.Get(1651053318));
            builder.OpenElement(127, inline);
            builder.AddAttribute(128, classAttribute, ResourceStrings.Get(1651053475));
            builder.OpenElement(129, inline);
            builder.AddAttribute(130, classAttribute,
                ResourceStrings.Get(1651053451) + (_isConnected ? ResourceStrings.Get(1651076605) : ResourceStrings.Get(1651076495)));
            builder.CloseElement();
            builder.AddMarkupContent(131, ResourceStrings.Get(1651053547));
            builder.OpenElement(132, inline);
            builder.AddAttribute(133, classAttribute,
                ResourceStrings.Get(1651053515) + (_isConnected ? ResourceStrings.Get(1651076186) : ResourceStrings.Get(1651053102)));
            // AddContent renders the status label as escaped text, unlike the strings added
            // through AddMarkupContent.
            builder.AddContent(134, _isConnected ? ResourceStrings.Get(1651053171) : ResourceStrings.Get(1651053058));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(135, ResourceStrings.Get(1651053183));
            builder.OpenElement(136, container);
            builder.AddAttribute(137, classAttribute, ResourceStrings.Get(1651053143));
            // Settings.GetCurrent() is evaluated on each render, and the model name goes through
            // AddContent, so it is shown as text rather than markup.
            builder.AddContent(138, Settings.GetCurrent().Ai.Model);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(139, ResourceStrings.Get(1651053230));

            builder.OpenElement(140, container);
            builder.AddAttribute(141, classAttribute, ResourceStrings.Get(1651076331));
            // The first banner always renders. Its first two parameters use the same
            // privacy-dependent string pairs as the compact button's tooltip and icon name, and
            // the third has a pair of its own; each one, like the HasAlert test, reads the state
            // anew.
            builder.OpenComponent<ParameterBanner>(142);
            builder.AddComponentParameter(143, ResourceStrings.Get(1651053187),
                Privacy.GetState().IsActive() ? ResourceStrings.Get(1651076154) : ResourceStrings.Get(1651076549));
            builder.AddComponentParameter(144, ResourceStrings.Get(1651053199),
                Privacy.GetState().IsActive() ? ResourceStrings.Get(1651076098) : ResourceStrings.Get(1651076116));
            builder.AddComponentParameter(145, ResourceStrings.Get(1651053310),
                Privacy.GetState().IsActive() ? ResourceStrings.Get(1651053271) : ResourceStrings.Get(1651053285));
            builder.CloseComponent();
            // A second banner with three fixed strings is added only when the privacy state
            // reports an alert.
            if (Privacy.GetState().HasAlert())
            {
                builder.OpenComponent<ParameterBanner>(146);
                builder.AddComponentParameter(147, ResourceStrings.Get(1651053187), ResourceStrings.Get(1651053248));
                builder.AddComponentParameter(148, ResourceStrings.Get(1651053199), ResourceStrings.Get(1651053261));
                builder.AddComponentParameter(149, ResourceStrings.Get(1651053310), ResourceStrings.Get(1651052859));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        // Closes the element opened with sequence 0 at the top of the method.
        builder.CloseElement();
    }

    /// <summary>
    /// Handlers are attached before the awaited key-state load, so events raised during the load
    /// already reach them. VoiceSession.StatusChanged and Privacy.StateChanged share the single
    /// handler OnSessionStateChanged.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Settings.Changed += OnSettingsChanged;
        VoiceSession.StatusChanged += OnSessionStateChanged;
        Privacy.StateChanged += OnSessionStateChanged;
        await LoadChatKeyStateAsync();
    }
    /// <summary>
    /// Blazor runs this after OnInitializedAsync on first render and again whenever parameters are
    /// set, so the key state loads twice on first display and again on each parameter update.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadChatKeyStateAsync();
    }
    #region Events

    /// <summary>
    /// Removes the same three handlers that OnInitializedAsync attached. Any handler added there
    /// must also be removed here, or the publisher keeps a reference to this component after
    /// disposal.
    /// </summary>
    public void Dispose()
    {
        Settings.Changed -= OnSettingsChanged;
        VoiceSession.StatusChanged -= OnSessionStateChanged;
        Privacy.StateChanged -= OnSessionStateChanged;
    }
    #endregion
}
