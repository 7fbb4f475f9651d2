/// <summary>
/// An immutable pair of a name and its string value.
/// </summary>
public sealed record NamePair(string Name, string Value);
