/// <summary>
/// Stand-in for the service's hidden string table: the product keeps its strings out of the
/// reader's sight, and they are not restored here. Each id gives its own decimal text, so a value
/// used as a registry key, a value name or a message stays consistent.
/// </summary>
internal static class StringTable
{
    public static string DecodeString(int id)
    {
        return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string Get(int id)
    {
        return DecodeString(id);
    }

    public static string gv(int id)
    {
        return DecodeString(id);
    }
}
