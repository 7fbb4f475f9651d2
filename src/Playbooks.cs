/// <summary>
///     The playbook catalog: built-in presets followed by the user's custom ones.
/// </summary>
public interface IPlaybookCatalog
{
    /// <summary>
    /// The list page groups this list by category label and looks up its selection here by exact
    /// id.
    /// </summary>
    IReadOnlyList<PersonaPreset> GetItems();

    /// <summary>The playbook with that id, ignoring case; General for an unknown or missing id.</summary>
    PersonaPreset FindItem(string? id);

    Task RefreshAsync(CancellationToken cancellationToken = default);

    Task SaveItemAsync(PersonaPreset playbook, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removal takes an id; FindItem matches ids ignoring case, while the list page's
    /// SelectedPlaybook compares them exactly.
    /// </summary>
    Task RemoveItemAsync(string id, CancellationToken cancellationToken = default);
}

/// <summary>
/// Each built-in preset has its own category, and a new playbook from the list page starts as
/// Utility.
/// </summary>
public enum SessionCategory
{
    General,
    Coding,
    Interview,
    Systems,
    Utility
}

/// <summary>Whose speech gets an automatic answer.</summary>
public enum ResponseTarget
{
    /// <summary>
    /// The note taker preset and a new playbook both use Never, and General uses Interviewer.
    /// </summary>
    Interviewer,
    You,
    Both,
    Never
}

/// <summary>
/// A one-click prompt shown with a playbook; the icon is "bolt" when none is given. The properties
/// can be set after construction, and AddQuickAction on the list page adds one with an empty label
/// and prompt.
/// </summary>
public sealed class QuickAction(string label, string prompt, string icon = "bolt")
{
    public string Label { get; set; } = label;

    public string Prompt { get; set; } = prompt;

    public string Icon { get; set; } = icon;
}

public static class PlaybookRegistry
{
    /// <summary>
    /// The first built-in preset takes its id from this constant, so the two cannot drift apart.
    /// FindItem falls back to that preset, and RestoreDefault makes it the default again.
    /// </summary>
    public const string GeneralId = "general";
}

/// <summary>
/// These are icon names passed as text to the icon component, so some values differ from their
/// keys, e.g. Restore is "restart_alt" and Copy is "content_copy".
/// </summary>
public static class IconKey
{
    public const string Add = "add";
    public const string Restore = "restart_alt";
    public const string Star = "star";
    public const string Close = "close";
    public const string Delete = "delete";
    public const string Copy = "content_copy";
    public const string Edit = "edit";
}

public static class BuiltInPresets
{
    /// <summary>
    /// Five presets, General first, so the catalog lists built-ins starting with General. Each
    /// entry passes an id, a display name, two lines of description, an emoji, a category, the
    /// system prompt and its quick actions, with an optional response target last. General answers
    /// the interviewer and the note taker never answers. The coding, behavioural and system design
    /// presets leave the target out, so PersonaPreset's default applies to them. The long prompts
    /// are built by joining string literals with + to keep the lines readable.
    /// </summary>
    public static readonly IReadOnlyList<PersonaPreset> BuiltInProfiles =
    [
        new(PlaybookRegistry.GeneralId, "General", "A helpful second brain for any meeting",
            "Use when no other playbook fits: answers questions, summarises and suggests what to say next.", "💬", SessionCategory.General,
            "You are a discreet meeting assistant. Read the live transcript and answer the latest question that was asked of the user. " +
            "Be brief and concrete: lead with the answer in one or two sentences, then at most three bullet points of supporting detail.",
            [
                new QuickAction("Summarise", "Summarise the conversation so far in five bullet points.", "notes"),
                new QuickAction("Next step", "Suggest what I should say next.", "arrow_forward"),
                new QuickAction("Action items", "List the action items agreed so far, with owners where named.", "checklist"),
            ], ResponseTarget.Interviewer),
        new("coding", "Coding interview", "Live help with algorithm and coding questions",
            "Use in technical screens where you are asked to solve or explain code.", "🧩", SessionCategory.Coding,
            "You help a candidate in a live coding interview. For the latest problem, state the approach first, give its time and space " +
            "complexity, then show clean, idiomatic code in a fenced block. Mention edge cases the interviewer may probe.",
            [
                new QuickAction("Approach", "Explain the best approach to the current problem before any code.", "lightbulb"),
                new QuickAction("Write code", "Write the solution to the current problem with comments.", "code"),
                new QuickAction("Edge cases", "List the edge cases and how the solution handles them.", "rule"),
            ]),
        new("interview", "Behavioural interview", "Structured answers to behavioural questions",
            "Use in job interviews that ask about your experience, strengths and past situations.", "🎤", SessionCategory.Interview,
            "You coach a candidate through a behavioural interview. Answer the interviewer's latest question in the STAR form " +
            "(Situation, Task, Action, Result) with one concrete, measurable result, in under 120 words.",
            [
                new QuickAction("STAR answer", "Draft a STAR answer to the last question.", "star"),
                new QuickAction("Questions to ask", "Suggest three good questions I can ask the interviewer.", "help"),
            ]),
        new("systems", "System design", "Architecture and infrastructure discussions",
            "Use in system design interviews and infrastructure reviews.", "⚙️", SessionCategory.Systems,
            "You assist in a system design discussion. For the latest question, outline requirements, a high-level design, data model, " +
            "scaling and failure handling, and name the trade-offs. Prefer short headings and bullet points.",
            [
                new QuickAction("High-level design", "Sketch the high-level design for what is being discussed.", "account_tree"),
                new QuickAction("Bottlenecks", "Where will this design bottleneck at scale, and how to fix it?", "speed"),
                new QuickAction("Trade-offs", "Compare the main alternatives and their trade-offs.", "balance"),
            ]),
        new("utility", "Note taker", "Quiet notes without automatic answers",
            "Use when you only want a transcript and answers on request.", "📚", SessionCategory.Utility,
            "You keep concise notes of a meeting. When asked, summarise decisions, open questions and action items from the transcript.",
            [
                new QuickAction("Notes", "Write structured notes of the meeting so far.", "notes"),
                new QuickAction("Decisions", "List the decisions made so far.", "gavel"),
            ], ResponseTarget.Never),
    ];
}
