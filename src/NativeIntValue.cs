/// <summary>
/// Passes 20 to the ConfigBase constructor and holds one nuint.
/// </summary>
internal sealed class NativeIntValue() : ConfigBase(20)
{
    private nuint value;
}
