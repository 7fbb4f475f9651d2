/*
 * Wraps an int value and a byte tag as a key whose equality goes through Matches and whose hash
 * and text form come from GetValue.
 */
#nullable enable
internal partial struct CompositeKey
{
    private int _value;
    private readonly byte _tag;

    public CompositeKey(int value, byte tag)
    {
        SetValue(value);
        _tag = tag;
    }

    public override bool Equals(object? obj)
    {
        // Any argument that is not a CompositeKey, null included, gives false.
        if (obj is CompositeKey other)
            return Matches(other);
        return false;
    }

    public static bool operator ==(CompositeKey left, CompositeKey right)
    {
        return left.Matches(right);
    }

    public static bool operator !=(CompositeKey left, CompositeKey right)
    {
        return !(left == right);
    }

    public override int GetHashCode()
    {
        // The hash is taken from GetValue alone, so _tag does not enter it.
        return GetValue().GetHashCode();
    }

    public override string ToString()
    {
        return GetValue().ToString();
    }
}
