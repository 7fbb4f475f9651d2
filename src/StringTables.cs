/// <summary>
/// Holds three private read-only string arrays, each filled once when the type initializes by
/// calling ResourceStrings.apt with integer keys in the order listed, so an entry's index is its
/// position in the initializer. The primary table has five entries, the secondary twenty-three and
/// the tertiary three. An exception thrown by any lookup surfaces on first use of the type, wrapped
/// in a TypeInitializationException.
/// </summary>
public static class StringTables {
    private static readonly string[] PrimaryTable = [
        ResourceStrings.apt(1651026940),
        ResourceStrings.apt(1651026925),
        ResourceStrings.apt(1651026905),
        ResourceStrings.apt(1651026888),
        ResourceStrings.apt(1651026490)
    ];

    private static readonly string[] SecondaryTable = [
        ResourceStrings.apt(1651026474),
        ResourceStrings.apt(1651026459),
        ResourceStrings.apt(1651026441),
        ResourceStrings.apt(1651026557),
        ResourceStrings.apt(1651026540),
        ResourceStrings.apt(1651026526),
        ResourceStrings.apt(1651026505),
        ResourceStrings.apt(1651026619),
        ResourceStrings.apt(1651026607),
        ResourceStrings.apt(1651026560),
        ResourceStrings.apt(1651026682),
        ResourceStrings.apt(1651026665),
        ResourceStrings.apt(1651026652),
        ResourceStrings.apt(1651026226),
        ResourceStrings.apt(1651026212),
        ResourceStrings.apt(1651026200),
        ResourceStrings.apt(1651026191),
        ResourceStrings.apt(1651026283),
        ResourceStrings.apt(1651026266),
        ResourceStrings.apt(1651026255),
        ResourceStrings.apt(1651026363),
        ResourceStrings.apt(1651026346),
        ResourceStrings.apt(1651026331)
    ];

    private static readonly string[] TertiaryTable = [
        ResourceStrings.apt(1651026314),
        ResourceStrings.apt(1651026420),
        ResourceStrings.apt(1651026401)
    ];
}
