/// <summary>
/// Private option defaults: resource instructions, no attachments, temperature 0.65, 900 output
/// tokens, with context and streaming both enabled.
/// </summary>
public sealed class TranscriptionOptions
{
    private ResponseLength jobState;
    private string instructions = ResourceStrings.Get(1651030373);
    private List<NamePair> attachments = new List<NamePair>();
    private double temperature = 0.65;
    private int maxOutputTokens = 900;
    private bool includeContext = true;
    private bool streamResponse = true;
}
