/// <summary>
/// An immutable record describing an assistant persona: its display text, category, system prompt,
/// quick actions and which speaker triggers automatic replies. Normalize returns a tidied copy
/// through a with-expression. A blank id becomes "custom-" plus the first 8 hex characters of a new
/// GUID, a blank name or icon gets a default, other text is trimmed with null becoming empty, and
/// quick actions whose label and prompt are both blank are dropped. CategoryLabel shows any
/// unlisted category as "General".
/// </summary>
public sealed record PersonaPreset
{
  public string Id { get; init; }
  public string Name { get; init; }
  public string Tagline { get; init; }
  public string Description { get; init; }
  public string Icon { get; init; }
  public SessionCategory Category { get; init; }
  public string SystemPrompt { get; init; }
  public IReadOnlyList<QuickAction> QuickActions { get; init; }
  public ResponseTarget AutoRespondOn { get; init; }
  /// <summary>
  /// Unlike the init-only properties, this has a setter, so it can be changed after the preset is
  /// built.
  /// </summary>
  public bool IsBuiltIn { get; set; }

  /// <summary>
  /// Parameters share the property names. AutoRespondOn defaults to Interviewer and IsBuiltIn
  /// defaults to true, so a preset is built-in unless false is passed.
  /// </summary>
  public PersonaPreset(
      string Id,
      string Name,
      string Tagline,
      string Description,
      string Icon,
      SessionCategory Category,
      string SystemPrompt,
      IReadOnlyList<QuickAction> QuickActions,
      ResponseTarget AutoRespondOn = ResponseTarget.Interviewer,
      bool IsBuiltIn = true)
  {
    this.Id = Id;
    this.Name = Name;
    this.Tagline = Tagline;
    this.Description = Description;
    this.Icon = Icon;
    this.Category = Category;
    this.SystemPrompt = SystemPrompt;
    this.QuickActions = QuickActions;
    this.AutoRespondOn = AutoRespondOn;
    this.IsBuiltIn = IsBuiltIn;
  }

  /// <summary>A copy with blank text trimmed or filled, a fresh id when none is set, and its own quick-action list.</summary>
  public PersonaPreset Normalize() => this with
  {
    Id = string.IsNullOrWhiteSpace(Id) ? "custom-" + Guid.NewGuid().ToString("N")[..8] : Id.Trim(),
    Name = string.IsNullOrWhiteSpace(Name) ? "Untitled playbook" : Name.Trim(),
    Tagline = Tagline?.Trim() ?? string.Empty,
    Description = Description?.Trim() ?? string.Empty,
    Icon = string.IsNullOrWhiteSpace(Icon) ? "💬" : Icon,
    SystemPrompt = SystemPrompt?.Trim() ?? string.Empty,
    QuickActions = (QuickActions ?? []).Where(action => !string.IsNullOrWhiteSpace(action.Label) || !string.IsNullOrWhiteSpace(action.Prompt))
      .Select(action => new QuickAction(action.Label.Trim(), action.Prompt.Trim(), action.Icon)).ToList(),
  };

  /// <summary>Human friendly category label.</summary>
  public string CategoryLabel => Category switch
  {
    SessionCategory.Coding => "Coding",
    SessionCategory.Interview => "Interviews",
    SessionCategory.Systems => "Infrastructure",
    _ => "General",
  };
}
