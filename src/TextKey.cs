/// <summary>
/// A stream chunk wrapping one string; record equality compares that string by value.
/// </summary>
public sealed record TextKey : StreamChunk
{
    private readonly string _value;

    public TextKey(string value)
    {
        _value = value;
    }
}
