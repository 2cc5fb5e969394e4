using System.Diagnostics;

sealed class VersionInfoReader
{
    public static VersionInfo ReadVersionInfo(string fileName)
    {
        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(fileName);

        var company = versionInfo.CompanyName;
        var product = versionInfo.ProductName;
        var description = versionInfo.FileDescription;
        var version = versionInfo.FileVersion;
        var productVersion = versionInfo.ProductVersion;
        var internalName = versionInfo.InternalName;
        var copyright = versionInfo.LegalCopyright;

        VersionInfo result = new VersionInfo();
        result.SetCompany(company);
        result.SetFileVersion(version);
        result.SetProductVersion(productVersion);
        result.SetProductName(product);
        result.SetFileDescription(description);
        result.SetInternalName(internalName);
        result.SetLegalCopyright(copyright);

        return result;
    }
}
