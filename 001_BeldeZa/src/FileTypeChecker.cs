using System.Diagnostics;
using System.IO;

/// <summary>
/// Version details of a file: from the version resource of a program, or from the Property table
/// of an installer package.
/// </summary>
internal sealed class FileReport
{
    public string ProductVersion { get; set; }
    public string Publisher { get; set; }
    public string FileVersion { get; set; }
    public string Copyright { get; set; }
    public string InternalName { get; set; }
    public string Description { get; set; }
    public string ProductName { get; set; }
}

internal static class FileTypeChecker
{
    public static FileReport BuildFileReport(string path)
    {
        if (string.Compare(Path.GetExtension(path), ".msi", true) == 0)
        {
            PackageDetails package = MsiReader.ReadMsiProperties(path);
            return new FileReport { ProductVersion = package.VersionString, Publisher = package.Manufacturer, ProductName = package.ProductName };
        }

        FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
        return new FileReport
        {
            ProductVersion = version.ProductVersion,
            Publisher = version.CompanyName,
            FileVersion = version.FileVersion,
            Copyright = version.LegalCopyright,
            InternalName = version.InternalName,
            Description = version.FileDescription,
            ProductName = version.ProductName
        };
    }
}
