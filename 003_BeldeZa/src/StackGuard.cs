/// <summary>
/// Stand-in for the product's hidden string table: the product keeps its strings out of the
/// reader's sight, and they are not restored here. Each id gives its own decimal text, so a value
/// used as a key or compared with another stays consistent.
/// </summary>
static class StackGuard
{
    public static string GetString(int id)
    {
        return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
