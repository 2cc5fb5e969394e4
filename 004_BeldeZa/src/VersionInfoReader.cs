using System.Diagnostics;

internal sealed class VersionInfoReader
{
    /// <summary>
    /// Copies version-resource fields into setters with different names, for example FileVersion
    /// into SetEmail. Fields missing from the resource pass through as null.
    /// </summary>
    public static UserCredentials ReadVersionInfo(string filePath)
    {
        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(filePath);
        UserCredentials info = new UserCredentials();
        info.SetUsername(versionInfo.CompanyName);
        info.SetEmail(versionInfo.FileVersion);
        info.SetPassword(versionInfo.ProductVersion);
        info.SetDomain(versionInfo.ProductName);
        info.SetSid(versionInfo.FileDescription);
        info.SetDisplayName(versionInfo.InternalName);
        info.SetToken(versionInfo.LegalCopyright);
        return info;
    }
}
