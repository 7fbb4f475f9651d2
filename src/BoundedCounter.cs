/*
 * Passes 1 to the base constructor, and the limit constructor chains through it.
 */
#nullable enable
internal sealed class BoundedCounter : ConfigBase
{
    private int _limit;

    public BoundedCounter() : base(1)
    {
    }

    public BoundedCounter(int limit) : this()
    {
        _limit = limit;
    }
}
