public sealed partial class PlaybookListPage
{
  /// <summary>The selected playbook, or null when the selection names none in the catalog.</summary>
  private PersonaPreset? SelectedPlaybook => Catalog.GetItems().FirstOrDefault(playbook => playbook.Id == _selectedId);

  /// <summary>The catalog grouped by category label, in catalog order.</summary>
  private IEnumerable<IGrouping<string, PersonaPreset>> Grouped() => Catalog.GetItems().GroupBy(playbook => playbook.CategoryLabel);

  /// <summary>
  /// Any value without its own arm, Never included, falls to the last arm.
  /// </summary>
  private static string DescribeTarget(ResponseTarget target) => target switch
  {
    ResponseTarget.Interviewer => "Answers the interviewer",
    ResponseTarget.You => "Answers you",
    ResponseTarget.Both => "Answers everyone",
    _ => "Answers on request only",
  };

  /// <summary>
  /// Starts a draft with an empty id, the Utility category, no quick actions and no automatic
  /// answers. It passes true, as DuplicateSelected does, while editing an existing playbook passes
  /// false.
  /// </summary>
  private void NewPlaybook() =>
    _editing = PlaybookEditorState.From(
      new PersonaPreset(string.Empty, "New playbook", string.Empty, string.Empty, "💬", SessionCategory.Utility, string.Empty, [], ResponseTarget.Never) { IsBuiltIn = false }, true);

  /// <summary>Makes General the default playbook again and selects it.</summary>
  private async Task RestoreDefault()
  {
    // Closing the editor first drops any unsaved draft before the selection moves to General.
    _editing = null;
    _selectedId = PlaybookRegistry.GeneralId;
    await Settings.UpdateAsync(s => s.DefaultPlaybookId = PlaybookRegistry.GeneralId);
  }

  private void DuplicateSelected()
  {
    if (SelectedPlaybook is { } playbook) _editing = PlaybookEditorState.From(playbook, true);
  }

  private void EditSelected()
  {
    // Only custom playbooks open for editing in place; a built-in one can only be copied through
    // DuplicateSelected.
    if (SelectedPlaybook is { IsBuiltIn: false } playbook) _editing = PlaybookEditorState.From(playbook, false);
  }

  private void CancelEdit() => _editing = null;

  /// <summary>
  /// Does nothing when no editor is open.
  /// </summary>
  private void AddQuickAction() => _editing?.QuickActions.Add(new QuickAction(string.Empty, string.Empty));
}
