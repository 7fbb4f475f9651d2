/// <summary>Holds the editable state of a playbook.</summary>
public sealed class PlaybookEditorState
{
    private bool isDirty;
    private string name = string.Empty;
    private string description = string.Empty;
    private string prompt = string.Empty;
    private string tagline = string.Empty;
    /// <summary>
    /// Unlike the other text fields, the model starts as "default" rather than empty.
    /// </summary>
    private string model = "default";
    private SessionCategory category = SessionCategory.Utility;
    private ResponseTarget responseTarget = ResponseTarget.Never;
    private string filter = string.Empty;
    private List<QuickAction> quickActions = [];
    private string id = string.Empty;
    private string icon = "💬";
    private bool isNew;

    public string Id { get => id; set => id = value; }

    public string Name { get => name; set { name = value; isDirty = true; } }

    public string Tagline { get => tagline; set { tagline = value; isDirty = true; } }

    public string Description { get => description; set { description = value; isDirty = true; } }

    public string Icon { get => icon; set { icon = value; isDirty = true; } }

    public string SystemPrompt { get => prompt; set { prompt = value; isDirty = true; } }

    public SessionCategory Category { get => category; set { category = value; isDirty = true; } }

    public ResponseTarget AutoRespondOn { get => responseTarget; set { responseTarget = value; isDirty = true; } }

    public List<QuickAction> QuickActions => quickActions;

    /// <summary>True while the form builds a playbook that isn't a saved custom one yet (new or duplicated).</summary>
    public bool IsNew { get => isNew; set => isNew = value; }

    /// <summary>The editor's fields as a custom playbook, with its own copies of the quick actions.</summary>
    public PersonaPreset ToPreset() =>
        new(Id, Name, Tagline, Description, Icon, Category, SystemPrompt,
            quickActions.Select(action => new QuickAction(action.Label, action.Prompt, action.Icon)).ToList(), AutoRespondOn, false);

    /// <summary>An editor filled from a playbook; a built-in or new one becomes a fresh custom copy.</summary>
    public static PlaybookEditorState From(PersonaPreset playbook, bool asCopy) => new()
    {
        Id = asCopy ? "custom-" + Guid.NewGuid().ToString("N")[..8] : playbook.Id,
        name = asCopy && playbook.IsBuiltIn ? playbook.Name + " (copy)" : playbook.Name,
        tagline = playbook.Tagline,
        description = playbook.Description,
        icon = playbook.Icon,
        prompt = playbook.SystemPrompt,
        category = playbook.Category,
        responseTarget = playbook.AutoRespondOn,
        quickActions = playbook.QuickActions.Select(action => new QuickAction(action.Label, action.Prompt, action.Icon)).ToList(),
        IsNew = asCopy,
    };
}
