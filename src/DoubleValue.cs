/// <summary>
/// Passes 8 to the ConfigBase constructor and holds one double.
/// </summary>
internal sealed class DoubleValue() : ConfigBase(8)
{
    private double value;
}
