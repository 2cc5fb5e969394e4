/// <summary>
/// Stand-in for the hidden resource strings of this part: they are not restored here. Each id
/// gives its own decimal text, so a value used as a key or a name stays consistent.
/// </summary>
internal static class ResourceStrings
{
    public static string nr(int id)
    {
        return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
