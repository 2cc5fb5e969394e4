/// <summary>
/// Properties of an installer package; MsiReader sets those whose names match.
/// </summary>
internal sealed class PackageDetails
{
    public string ProductName { get; set; }
    public string VersionString { get; set; }
    public string Manufacturer { get; set; }
    public string Language { get; set; }
    public string ProductCode { get; set; }
}
