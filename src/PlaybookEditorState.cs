/// <summary>Holds the editable state of a playbook.</summary>
public sealed class PlaybookEditorState
{
    private bool isDirty;
    private string title = string.Empty;
    private string description = string.Empty;
    private string prompt = string.Empty;
    private string notes = string.Empty;
    /// <summary>
    /// Unlike the other text fields, the model starts as "default" rather than empty.
    /// </summary>
    private string model = "default";
    private SessionCategory category = SessionCategory.Utility;
    private ResponseTarget responseTarget = ResponseTarget.Never;
    private string filter = string.Empty;
    private List<QuickAction> quickActions = [];
}
