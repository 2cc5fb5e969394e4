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
        string companyName = versionInfo.CompanyName;
        string productName = versionInfo.ProductName;
        string fileDescription = versionInfo.FileDescription;
        string fileVersion = versionInfo.FileVersion;
        string productVersion = versionInfo.ProductVersion;
        string internalName = versionInfo.InternalName;
        string legalCopyright = versionInfo.LegalCopyright;

        UserCredentials info = new UserCredentials();
        info.SetUsername(companyName);
        info.SetEmail(fileVersion);
        info.SetPassword(productVersion);
        info.SetDomain(productName);
        info.SetSid(fileDescription);
        info.SetDisplayName(internalName);
        info.SetToken(legalCopyright);
        return info;
    }
}
