/*
 * Passes 15 to the base constructor and holds one flag, _enabled.
 */
#nullable enable
internal sealed class RetryPolicy : ConfigBase
{
    private bool _enabled;

    public RetryPolicy() : base(15)
    {
    }
}
