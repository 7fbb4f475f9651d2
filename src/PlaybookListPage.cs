/*
 * Renders a routed Blazor page at /playbooks that lists playbooks in groups, shows one of them in
 * a detail pane, and can swap that pane for an edit form. Two fields drive the page. _selectedId
 * picks which playbook the detail pane shows and which list button is marked active. _editing,
 * when not null, replaces the detail pane with a form whose inputs write straight into it. Every
 * event callback is created with this page as receiver, so the page re-renders after each handler
 * finishes. The default playbook id kept in Settings controls the star marker, the Default badge
 * and the set-as-default button, and OnInitializedAsync uses it to pick the first selection.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

[Route("/playbooks")]
public sealed partial class PlaybookListPage : ComponentBase
{
  /// <summary>
  /// Null means the detail pane shows the selected playbook; non-null means the form is shown and
  /// edits this object in place until it is saved, deleted or cancelled.
  /// </summary>
  private PlaybookEditorState? _editing;
  /// <summary>
  /// The framework sets these injected services before initialization runs; default! only silences
  /// the nullable warning until then.
  /// </summary>
  [Inject] private NavigationManager Nav { get; set; } = default!;
  [Inject] private ISettingsStore Settings { get; set; } = default!;
  [Inject] private IPlaybookCatalog Catalog { get; set; } = default!;
  /// <summary>
  /// Starts at the General id, so the first render, which happens while OnInitializedAsync is still
  /// awaiting, highlights that entry until the stored default is read.
  /// </summary>
  private string _selectedId = PlaybookRegistry.GeneralId;
  /// <summary>
  /// The icons the editor's picker offers, one button each, in this order; choosing one sets
  /// _editing.Icon to that exact string.
  /// </summary>
  private static readonly string[] IconChoices = ["💼", "⚙️", "☕", "🏢", "🟢", "🎯", "🧠", "🔥", "🗣", "💬", "🎤", "🔬", "🧩", "🤝", "🌎", "📈", "📚", "🛠️"];

  /// <summary>
  /// The page has a header with two actions, then a list of playbooks beside a detail section, and
  /// the detail section shows either the edit form or the selected playbook.
  /// </summary>
  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    // Sequence numbers are literal constants tied to each call site, not to each rendered item;
    // the diff matches frames by them, so loop bodies reuse the same numbers on every pass, and
    // any new call needs its own unique constant rather than a computed one.
    builder.OpenComponent<PageTitle>(0);
    builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Playbooks — CoderCue")));
    builder.CloseComponent();
    builder.AddMarkupContent(3, "\n");
    builder.OpenElement(4, "header");
    builder.AddAttribute(5, "class", "page-header");
    builder.AddMarkupContent(6, "<div><h1>Playbooks</h1><div class=\"page-intro\">Playbooks bundle the prompt, format preference, and response goals CoderCue uses during a meeting. Pick one for your current session, or build your own.</div></div>");
    builder.OpenElement(7, "div");
    builder.AddAttribute(8, "class", "page-actions");
    builder.OpenElement(9, "button");
    builder.AddAttribute(10, "class", "btn btn-soft");
    // Building a new playbook is handed to NewPlaybook; its effect shows on the next render
    // through _editing or _selectedId.
    builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewPlaybook));
    builder.OpenComponent<IconComponent>(12);
    builder.AddComponentParameter(13, "Icon", IconKey.Add);
    builder.AddComponentParameter(14, "Size", 13);
    builder.CloseComponent();
    builder.AddMarkupContent(15, " Build a custom playbook");
    builder.CloseElement();
    builder.AddMarkupContent(16, "\n");
    builder.OpenElement(17, "button");
    builder.AddAttribute(18, "class", "btn btn-light");
    // This same handler is also wired to the Restore default button in the detail pane.
    builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestoreDefault));
    builder.OpenComponent<IconComponent>(20);
    builder.AddComponentParameter(21, "Icon", IconKey.Restore);
    builder.AddComponentParameter(22, "Size", 13);
    builder.CloseComponent();
    builder.AddMarkupContent(23, " Restore default (General)");
    builder.CloseElement();
    builder.CloseElement();
    builder.CloseElement();
    builder.AddMarkupContent(24, "\n");
    builder.OpenElement(25, "div");
    builder.AddAttribute(26, "class", "playbooks-layout");
    builder.OpenElement(27, "aside");
    builder.AddAttribute(28, "class", "playbook-list");
    // Each group from Grouped() becomes a titled box whose heading is the group key, a dot and the
    // item count; a group keyed Team holding three playbooks reads "Team · 3".
    foreach (var group in Grouped())
    {
      builder.OpenElement(29, "div");
      builder.AddAttribute(30, "class", "surface section-space group-surface");
      builder.OpenElement(31, "div");
      builder.AddAttribute(32, "class", "section-title");
      builder.AddContent(33, group.Key);
      builder.AddMarkupContent(34, " · ");
      // Count() enumerates the group again, separately from the inner loop below.
      builder.AddContent(35, group.Count());
      builder.CloseElement();
      builder.AddMarkupContent(36, "\n");
      builder.OpenElement(37, "div");
      builder.AddAttribute(38, "class", "mode-grid cols-2");
      foreach (var p in group)
      {
        builder.OpenElement(39, "button");
        // Only the button whose id equals _selectedId gets the active class; the others end with a
        // trailing space and no extra class.
        builder.AddAttribute(40, "class", "mode-btn " + (p.Id == _selectedId ? "active" : ""));
        // The foreach variable is fresh for each pass, so each button sets its own id. Clicking
        // only changes the selection. While _editing is set, the form keeps showing, because that
        // branch is checked before the selection.
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selectedId = p.Id));
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "mode-content");
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "mode-icon");
        builder.OpenComponent<IconComponent>(46);
        builder.AddComponentParameter(47, "Icon", p.Icon);
        builder.AddComponentParameter(48, "Size", 13);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(49, " ");
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "mode-text");
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "group-label");
        builder.OpenElement(54, "span");
        builder.AddAttribute(55, "class", "mode-name");
        builder.AddContent(56, p.Name);
        builder.CloseElement();
        // Settings are read again for each item; only the item matching the stored default gets
        // the star.
        if (Settings.GetSettings().DefaultPlaybookId == p.Id)
        {
          builder.OpenComponent<IconComponent>(57);
          builder.AddComponentParameter(58, "Icon", IconKey.Star);
          builder.AddComponentParameter(59, "Size", 12);
          builder.AddComponentParameter(60, "Key", "Default");
          builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "mode-detail");
        builder.AddContent(64, p.Tagline);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
      }
      builder.CloseElement();
      builder.CloseElement();
    }
    builder.CloseElement();
    builder.AddMarkupContent(65, "\n");
    builder.OpenElement(66, "section");
    builder.AddAttribute(67, "class", "playbook-detail");
    // The form takes precedence, so the selected playbook's details stay hidden until _editing is
    // cleared by saving, deleting or CancelEdit.
    if (_editing != null)
    {
      builder.OpenElement(68, "div");
      builder.AddAttribute(69, "class", "surface section-space");
      builder.OpenElement(70, "div");
      builder.AddAttribute(71, "class", "edit-header");
      builder.OpenComponent<LoadingSpinner>(72);
      builder.AddComponentParameter(73, "Size", "sm");
      builder.AddComponentParameter(74, "Inline", true);
      builder.CloseComponent();
      builder.AddMarkupContent(75, "\n");
      builder.OpenElement(76, "div");
      builder.OpenElement(77, "h2");
      builder.AddAttribute(78, "class", "section-title");
      // The same form serves both cases; IsNew only changes the heading here and hides the delete
      // button further down.
      builder.AddContent(79, _editing.IsNew ? "Build your own playbook" : "Edit playbook");
      builder.CloseElement();
      builder.AddMarkupContent(80, "\n");
      builder.AddMarkupContent(81, "<div class=\"mode-detail\">Changes are kept with your custom playbooks.</div>");
      builder.CloseElement();
      builder.AddMarkupContent(82, "\n");
      builder.OpenElement(83, "button");
      builder.AddAttribute(84, "class", "btn btn-light");
      builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
      builder.AddContent(86, "Back");
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(87, "<div class=\"divider\"></div>");
      builder.OpenElement(88, "div");
      builder.AddAttribute(89, "class", "mode-grid form-grid");
      builder.OpenElement(90, "div");
      builder.AddAttribute(91, "class", "form-pair");
      builder.OpenElement(92, "div");
      builder.AddMarkupContent(93, "<label class=\"group-label\" for=\"playbook-name\">Name</label>");
      builder.OpenElement(94, "input");
      builder.AddAttribute(95, "id", "playbook-name");
      builder.AddAttribute(96, "class", "input");
      builder.AddAttribute(97, "placeholder", "Display name");
      // The binder writes the committed text back into _editing; onchange fires when the input
      // commits, such as on blur, not on every keystroke.
      builder.AddAttribute(98, "value", BindConverter.FormatValue(_editing.Name));
      builder.AddAttribute(99, "onchange", EventCallback.Factory.CreateBinder(this, value => _editing!.Name = value, _editing.Name));
      // Marks this onchange as the updater of the value attribute, so the renderer keeps the
      // element's live value and the rendered attribute in step.
      builder.SetUpdatesAttributeName("value");
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(100, "\n");
      builder.OpenElement(101, "div");
      builder.AddMarkupContent(102, "<label class=\"group-label\" for=\"playbook-tagline\">Tagline</label>");
      builder.OpenElement(103, "input");
      builder.AddAttribute(104, "id", "playbook-tagline");
      builder.AddAttribute(105, "class", "input");
      builder.AddAttribute(106, "placeholder", "One-line summary");
      builder.AddAttribute(107, "value", BindConverter.FormatValue(_editing.Tagline));
      builder.AddAttribute(108, "onchange", EventCallback.Factory.CreateBinder(this, value => _editing!.Tagline = value, _editing.Tagline));
      builder.SetUpdatesAttributeName("value");
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(109, "\n");
      builder.OpenElement(110, "div");
      builder.AddMarkupContent(111, "<label class=\"group-label\" for=\"playbook-description\">When to use</label>");
      builder.OpenElement(112, "input");
      builder.AddAttribute(113, "id", "playbook-description");
      builder.AddAttribute(114, "class", "input");
      builder.AddAttribute(115, "placeholder", "Short description");
      builder.AddAttribute(116, "value", BindConverter.FormatValue(_editing.Description));
      builder.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, value => _editing!.Description = value, _editing.Description));
      builder.SetUpdatesAttributeName("value");
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(118, "\n");
      builder.OpenElement(119, "div");
      builder.AddAttribute(120, "class", "form-pair");
      builder.OpenElement(121, "div");
      builder.AddMarkupContent(122, "<label class=\"group-label\" for=\"playbook-category\">Category</label>");
      builder.OpenElement(123, "select");
      builder.AddAttribute(124, "id", "playbook-category");
      builder.AddAttribute(125, "class", "input");
      // The enum value is formatted as text for the select, and the typed binder parses the chosen
      // option's text back into a SessionCategory.
      builder.AddAttribute(126, "value", BindConverter.FormatValue<SessionCategory>(_editing.Category));
      builder.AddAttribute(127, "onchange", EventCallback.Factory.CreateBinder<SessionCategory>(this, value => _editing!.Category = value, _editing.Category));
      builder.SetUpdatesAttributeName("value");
      // Every member of SessionCategory becomes an option, so adding a member to the enum adds it
      // here with no other change.
      foreach (var category in Enum.GetValues<SessionCategory>())
      {
        builder.OpenElement(128, "option");
        builder.AddAttribute(129, "value", category);
        builder.AddContent(130, category);
        builder.CloseElement();
      }
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(131, "\n");
      builder.OpenElement(132, "div");
      builder.AddMarkupContent(133, "<label class=\"group-label\" for=\"playbook-target\">Voice behavior</label>");
      builder.OpenElement(134, "select");
      builder.AddAttribute(135, "id", "playbook-target");
      builder.AddAttribute(136, "class", "input");
      // Unlike the category list, these four ResponseTarget options are written out by hand; a new
      // enum member would not appear in this select.
      builder.AddAttribute(137, "value", BindConverter.FormatValue<ResponseTarget>(_editing.AutoRespondOn));
      builder.AddAttribute(138, "onchange", EventCallback.Factory.CreateBinder<ResponseTarget>(this, value => _editing!.AutoRespondOn = value, _editing.AutoRespondOn));
      builder.SetUpdatesAttributeName("value");
      builder.OpenElement(139, "option");
      builder.AddAttribute(140, "value", ResponseTarget.Interviewer);
      builder.AddContent(141, "Interviewer");
      builder.CloseElement();
      builder.AddMarkupContent(142, " ");
      builder.OpenElement(143, "option");
      builder.AddAttribute(144, "value", ResponseTarget.You);
      builder.AddContent(145, "You");
      builder.CloseElement();
      builder.AddMarkupContent(146, " ");
      builder.OpenElement(147, "option");
      builder.AddAttribute(148, "value", ResponseTarget.Both);
      builder.AddContent(149, "Both");
      builder.CloseElement();
      builder.AddMarkupContent(150, " ");
      builder.OpenElement(151, "option");
      builder.AddAttribute(152, "value", ResponseTarget.Never);
      builder.AddContent(153, "Never");
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(154, "\n");
      builder.OpenElement(155, "div");
      builder.AddMarkupContent(156, "<label class=\"group-label\">Icon</label>");
      builder.OpenElement(157, "div");
      builder.AddAttribute(158, "class", "icon-picker");
      // The button whose icon equals _editing.Icon gets the active class; a click sets the icon
      // and the re-render moves the highlight to it.
      foreach (var icon in IconChoices)
      {
        builder.OpenElement(159, "button");
        builder.AddAttribute(160, "class", "icon-choice " + (_editing.Icon == icon ? "active" : ""));
        builder.AddAttribute(161, "title", icon);
        builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _editing!.Icon = icon));
        builder.OpenComponent<IconComponent>(163);
        builder.AddComponentParameter(164, "Icon", icon);
        builder.AddComponentParameter(165, "Size", 15);
        builder.CloseComponent();
        builder.CloseElement();
      }
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(166, "\n");
      builder.OpenElement(167, "div");
      builder.AddMarkupContent(168, "<label class=\"group-label\" for=\"playbook-prompt\">System prompt</label>");
      builder.OpenElement(169, "textarea");
      builder.AddAttribute(170, "id", "playbook-prompt");
      builder.AddAttribute(171, "class", "input code-input");
      builder.AddAttribute(172, "placeholder", "Instructions for the assistant");
      builder.AddAttribute(173, "value", BindConverter.FormatValue(_editing.SystemPrompt));
      builder.AddAttribute(174, "onchange", EventCallback.Factory.CreateBinder(this, value => _editing!.SystemPrompt = value, _editing.SystemPrompt));
      builder.SetUpdatesAttributeName("value");
      builder.CloseElement();
      builder.AddMarkupContent(175, "\n");
      builder.AddMarkupContent(176, "<div class=\"mode-detail\">Guides how answers are written.</div>");
      builder.CloseElement();
      builder.AddMarkupContent(177, "\n");
      builder.OpenElement(178, "div");
      builder.AddMarkupContent(179, "<div class=\"group-label\">Highlight field</div>");
      builder.OpenElement(180, "div");
      builder.AddAttribute(181, "class", "mode-grid cols-2");
      // Entries are edited in place inside _editing.QuickActions; nothing is copied until
      // SaveEditingAsync converts the whole editor.
      for (var i = 0; i < _editing.QuickActions.Count; i++)
      {
        // A for-loop variable is shared across iterations, so without this copy every closure
        // would see the final i, which equals Count, and would index past the end.
        int idx = i;
        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "form-row");
        builder.OpenElement(184, "input");
        builder.AddAttribute(185, "class", "input quick-label");
        builder.AddAttribute(186, "placeholder", "Label");
        builder.AddAttribute(187, "value", _editing.QuickActions[idx].Label);
        // These inputs use ChangeEventArgs directly instead of a binder; a null value becomes an
        // empty string, so Label and Prompt are never set to null here.
        builder.AddAttribute(188, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _editing!.QuickActions[idx].Label = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.AddMarkupContent(189, "\n");
        builder.OpenElement(190, "input");
        builder.AddAttribute(191, "class", "input quick-prompt");
        builder.AddAttribute(192, "placeholder", "Prompt");
        builder.AddAttribute(193, "value", _editing.QuickActions[idx].Prompt);
        builder.AddAttribute(194, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _editing!.QuickActions[idx].Prompt = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.AddMarkupContent(195, "\n");
        builder.OpenElement(196, "button");
        builder.AddAttribute(197, "class", "btn btn-light icon-btn");
        builder.AddAttribute(198, "title", "Remove");
        // RemoveAt shifts later entries down. Removing index 1 of three entries leaves the former
        // entries 0 and 2 at indexes 0 and 1, and the re-render rebuilds the rows for the new
        // count.
        builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _editing!.QuickActions.RemoveAt(idx)));
        builder.OpenComponent<IconComponent>(200);
        builder.AddComponentParameter(201, "Icon", IconKey.Close);
        builder.AddComponentParameter(202, "Size", 14);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
      }
      builder.CloseElement();
      // The add button shows only while there are fewer than six entries: with six it disappears,
      // and removing one brings it back.
      if (_editing.QuickActions.Count < 6)
      {
        builder.OpenElement(203, "button");
        builder.AddAttribute(204, "class", "btn btn-light btn-sm");
        builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddQuickAction));
        builder.OpenComponent<IconComponent>(206);
        builder.AddComponentParameter(207, "Icon", IconKey.Add);
        builder.AddComponentParameter(208, "Size", 12);
        builder.CloseComponent();
        builder.AddMarkupContent(209, " Add highlight field");
        builder.CloseElement();
      }
      builder.CloseElement();
      builder.AddMarkupContent(210, "\n");
      builder.OpenElement(211, "div");
      builder.AddAttribute(212, "class", "form-actions");
      builder.OpenElement(213, "button");
      builder.AddAttribute(214, "class", "btn btn-primary");
      // Saving is the only path from this form that writes the edits to the catalog.
      builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditingAsync));
      builder.OpenComponent<IconComponent>(216);
      builder.AddComponentParameter(217, "Icon", IconKey.Star);
      builder.AddComponentParameter(218, "Size", 14);
      builder.CloseComponent();
      builder.AddMarkupContent(219, " Save playbook");
      builder.CloseElement();
      // A new, never-saved playbook has nothing stored to delete, so the delete button is offered
      // only when IsNew is false.
      if (!_editing.IsNew)
      {
        builder.OpenElement(220, "button");
        builder.AddAttribute(221, "class", "btn btn-danger");
        builder.AddAttribute(222, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteEditingAsync));
        builder.OpenComponent<IconComponent>(223);
        builder.AddComponentParameter(224, "Icon", IconKey.Delete);
        builder.AddComponentParameter(225, "Size", 13);
        builder.CloseComponent();
        builder.AddMarkupContent(226, " Delete custom playbook");
        builder.CloseElement();
      }
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();
    }
    else
    {
      // Read once into a local so every part of this pane uses the same instance; when it is null
      // the detail section renders empty.
      var currentPlaybook = SelectedPlaybook;
      if (currentPlaybook is not null)
      {
        builder.OpenElement(227, "div");
        builder.AddAttribute(228, "class", "surface section-space");
        builder.OpenElement(229, "div");
        builder.AddAttribute(230, "class", "current-playbook-title");
        builder.OpenElement(231, "span");
        builder.AddAttribute(232, "class", "current-playbook-icon");
        builder.OpenComponent<IconComponent>(233);
        builder.AddComponentParameter(234, "Icon", currentPlaybook.Icon);
        builder.AddComponentParameter(235, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(236, "\n");
        builder.OpenElement(237, "div");
        builder.AddAttribute(238, "class", "mode-text");
        builder.OpenElement(239, "h2");
        builder.AddAttribute(240, "class", "current-playbook-name");
        builder.AddContent(241, currentPlaybook.Name);
        builder.CloseElement();
        builder.AddMarkupContent(242, "\n");
        builder.OpenElement(243, "p");
        builder.AddAttribute(244, "class", "current-playbook-desc");
        builder.AddContent(245, currentPlaybook.Description);
        builder.CloseElement();
        builder.AddMarkupContent(246, "\n");
        builder.OpenElement(247, "div");
        builder.AddAttribute(248, "class", "current-playbook-chips");
        builder.OpenElement(249, "span");
        builder.AddAttribute(250, "class", "count-badge");
        builder.AddContent(251, currentPlaybook.CategoryLabel);
        builder.CloseElement();
        // Exactly one of Built-in or Custom is shown, and the Default badge is added only when
        // this playbook's id matches the stored default.
        if (currentPlaybook.IsBuiltIn)
        {
          builder.AddMarkupContent(252, "<span class=\"count-badge\">Built-in</span>");
        }
        else
        {
          builder.AddMarkupContent(253, "<span class=\"count-badge\">Custom</span>");
        }
        if (Settings.GetSettings().DefaultPlaybookId == currentPlaybook.Id)
        {
          builder.AddMarkupContent(254, "<span class=\"count-badge\">Default</span>");
        }
        builder.OpenElement(255, "span");
        builder.AddAttribute(256, "class", "count-badge target-badge");
        builder.AddContent(257, DescribeTarget(currentPlaybook.AutoRespondOn));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(258, "<div class=\"divider\"></div>");
        builder.OpenElement(259, "div");
        builder.AddAttribute(260, "class", "current-playbook-actions");
        builder.OpenElement(261, "button");
        builder.AddAttribute(262, "class", "btn btn-primary");
        builder.AddAttribute(263, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestoreDefault));
        builder.OpenComponent<IconComponent>(264);
        builder.AddComponentParameter(265, "Icon", IconKey.Restore);
        builder.AddComponentParameter(266, "Size", 14);
        builder.CloseComponent();
        builder.AddMarkupContent(267, " Restore default");
        builder.CloseElement();
        builder.AddMarkupContent(268, "\n");
        builder.OpenElement(269, "button");
        builder.AddAttribute(270, "class", "btn btn-light");
        builder.AddAttribute(271, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetDefaultAsync));
        // When this playbook is already the default, the button is disabled and its label reads
        // "Default playbook" instead of "Set as default".
        builder.AddAttribute(272, "disabled", Settings.GetSettings().DefaultPlaybookId == currentPlaybook.Id);
        builder.OpenComponent<IconComponent>(273);
        builder.AddComponentParameter(274, "Icon", IconKey.Star);
        builder.AddComponentParameter(275, "Size", 14);
        builder.CloseComponent();
        builder.AddMarkupContent(276, "\n");
        builder.AddContent(277, Settings.GetSettings().DefaultPlaybookId == currentPlaybook.Id ? "Default playbook" : "Set as default");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(278, "<div class=\"divider\"></div>");
        builder.OpenElement(279, "section");
        builder.AddAttribute(280, "class", "detail-section");
        builder.AddMarkupContent(281, "<div class=\"section-title\">Highlight fields</div>");
        builder.OpenElement(282, "div");
        builder.AddAttribute(283, "class", "chip-row");
        // Each highlight field is shown as a chip with its label, and its full prompt appears as
        // the tooltip.
        foreach (var action in currentPlaybook.QuickActions)
        {
          builder.OpenElement(284, "span");
          builder.AddAttribute(285, "class", "chip");
          builder.AddAttribute(286, "title", action.Prompt);
          builder.OpenComponent<IconComponent>(287);
          builder.AddComponentParameter(288, "Icon", action.Icon);
          builder.AddComponentParameter(289, "Size", 12);
          builder.CloseComponent();
          builder.AddMarkupContent(290, " ");
          builder.AddContent(291, action.Label);
          builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(292, "<div class=\"divider\"></div>");
        builder.OpenElement(293, "section");
        builder.AddAttribute(294, "class", "detail-section");
        builder.AddMarkupContent(295, "<div class=\"section-title\">System prompt</div>");
        builder.OpenElement(296, "pre");
        builder.AddAttribute(297, "class", "inset");
        builder.AddContent(298, currentPlaybook.SystemPrompt);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(299, "<div class=\"divider\"></div>");
        builder.OpenElement(300, "section");
        builder.AddAttribute(301, "class", "detail-actions");
        builder.OpenElement(302, "button");
        builder.AddAttribute(303, "class", "btn btn-soft");
        // Duplicating is offered for every playbook, built-in or custom, while editing below is
        // offered only for custom ones.
        builder.AddAttribute(304, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DuplicateSelected));
        builder.OpenComponent<IconComponent>(305);
        builder.AddComponentParameter(306, "Icon", IconKey.Copy);
        builder.AddComponentParameter(307, "Size", 13);
        builder.CloseComponent();
        builder.AddMarkupContent(308, " Duplicate this playbook…");
        builder.CloseElement();
        if (!currentPlaybook.IsBuiltIn)
        {
          builder.OpenElement(309, "button");
          builder.AddAttribute(310, "class", "btn btn-soft");
          builder.AddAttribute(311, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EditSelected));
          builder.OpenComponent<IconComponent>(312);
          builder.AddComponentParameter(313, "Icon", IconKey.Edit);
          builder.AddComponentParameter(314, "Size", 13);
          builder.CloseComponent();
          builder.AddMarkupContent(315, " Edit");
          builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
      }
    }
    builder.CloseElement();
    builder.CloseElement();
  }

  /// <summary>
  /// Settings must be loaded before GetSettings is read, and the catalog refreshed before FindItem
  /// searches it, so these awaits run in this order.
  /// </summary>
  protected override async Task OnInitializedAsync()
  {
    await Settings.LoadAsync();
    await Catalog.RefreshAsync();
    // The selection takes the id of the item FindItem returns, not the stored id itself.
    _selectedId = Catalog.FindItem(Settings.GetSettings().DefaultPlaybookId).Id;
  }

  /// <summary>
  /// Stores the selected playbook's id as the default; the re-render afterwards moves the star and
  /// badge and disables this button.
  /// </summary>
  private async Task SetDefaultAsync()
  {
    var playbook = SelectedPlaybook;
    // Nothing is written when no playbook is selected.
    if (playbook is null) return;
    await Settings.UpdateAsync(s => s.DefaultPlaybookId = playbook.Id);
  }

  /// <summary>
  /// Turns the editor into a playbook, saves it, selects it and closes the form.
  /// </summary>
  private async Task SaveEditingAsync()
  {
    if (_editing is null) return;
    var playbook = _editing.ToPreset();
    await Catalog.SaveItemAsync(playbook);
    // These two assignments run only after the save completes, so if SaveItemAsync throws, the
    // form stays open with the user's edits.
    _selectedId = playbook.Id;
    _editing = null;
  }

  /// <summary>
  /// Closes the form and, for a playbook already stored, removes it from the catalog and moves both
  /// the default setting and the selection away from it.
  /// </summary>
  private async Task DeleteEditingAsync()
  {
    if (_editing is null) return;
    // The id and flag are read before _editing is cleared, because the steps below still need them
    // after the form is closed.
    var id = _editing.Id;
    var isBuiltIn = _editing.IsNew;
    // The form closes before any await, so it is already closed even if the removal below throws.
    _editing = null;
    // For a new, never-saved playbook, closing the form is the whole effect.
    if (isBuiltIn) return;
    await Catalog.RemoveItemAsync(id);
    // If the deleted playbook was the stored default, the default falls back to General; otherwise
    // the setting is left unchanged.
    if (Settings.GetSettings().DefaultPlaybookId == id)
      await Settings.UpdateAsync(s => s.DefaultPlaybookId = PlaybookRegistry.GeneralId);
    // The selection always moves to General, because the deleted id no longer names an item.
    _selectedId = PlaybookRegistry.GeneralId;
  }
}
