using System.Diagnostics;

sealed class VersionInfoReader
{
    public static VersionInfo ReadVersionInfo(string fileName)
    {
        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(fileName);

        VersionInfo result = new VersionInfo();
        result.SetCompany(versionInfo.CompanyName);
        result.SetFileVersion(versionInfo.FileVersion);
        result.SetProductVersion(versionInfo.ProductVersion);
        result.SetProductName(versionInfo.ProductName);
        result.SetFileDescription(versionInfo.FileDescription);
        result.SetInternalName(versionInfo.InternalName);
        result.SetLegalCopyright(versionInfo.LegalCopyright);

        return result;
    }
}
