// Stand-in for the program's encoded string table, which is not part of this project.
// It decodes nothing: every id gives an empty string.
public static class ResourceStrings
{
    public static string Get(int id) => string.Empty;

    public static string apt(int id) => string.Empty;
}
