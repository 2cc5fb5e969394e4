using System;
using System.IO;


/// <summary>
/// Class for parsing and inspecting .MSI and .EXE files, bundling the data 
/// into a `ElevationRequest` object. 
/// </summary>
sealed class FileMetadataReader
{
    /// <summary>
    /// Checks whether the file ends with the given extension.
    /// </summary>
    /// <param name="fileName">path to query</param>
    /// <param name="extension">extension to query alongside <paramref name="fileName"/></param>
    /// <returns><c>true</c> if the <paramref name="fileName"/> ends with the <paramref name="extension"/></returns>

    internal static bool HasExtension(string fileName, string extension)
    {
        // GetExtension returns an empty string for a name without an extension and null only for a
        // null path, so both give false.
        var ext = Path.GetExtension(fileName);
        // The comparison ignores case, so "setup.MSI" and "app.Exe" both match.
        return ext != null && ext.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Checks whether <paramref name="fileName"/> is a `*.EXE` binary.
    /// </summary>
    /// <param name="fileName">path to a file</param>
    /// <returns><c>true</c> if <paramref name="fileName"/> ends with a .EXE, else <c>false</c></returns>
    public static bool IsExecutable(string fileName)
    {
        return HasExtension(fileName, ".exe");
    }


    /// <summary>
    /// Checks whether <paramref name="fileName"/> is a `*.MSI`.
    /// </summary>
    /// <param name="fileName">path to a file</param>
    /// <returns><c>true</c> if <paramref name="fileName"/> ends with a MSI</returns>
    public static bool IsInstaller(string fileName)
    {
        return HasExtension(fileName, ".msi");
    }


    /// <summary>
    /// Given a path, extracts version information or installer properties.
    /// Note that the version information in the PE header can be spoofed. 
    /// </summary>
    /// <param name="fileName">The file of which to query</param>
    /// <returns>If the extraction succeeds, a <c>ElevationRequest</c> object is returned, else null</returns>
    public static ElevationRequest ReadFileMetadata(string fileName)
    {            
        // Any failure while reading version or installer data is logged and turned into a null
        // result, so callers must accept null.
        try {
            if (IsExecutable(fileName))
            {
                VersionInfo versionInfo = VersionInfoReader.ReadVersionInfo(fileName);
                return new ElevationRequest()
                {
                    Company = versionInfo.GetCompany(),
                    ProductVersion = versionInfo.GetProductVersion(),
                    FileVersion = versionInfo.GetFileVersion(),
                    ProductName = versionInfo.GetProductName(),
                    Description = versionInfo.GetFileDescription(),
                    InternalName = versionInfo.GetInternalName(),
                    Copyright = versionInfo.GetLegalCopyright()
                };
            }
            else if (IsInstaller(fileName))
            {
                // Only .msi files reach this branch; other extensions return null without being
                // read.
                ProductInfo productInfo = MsiReader.ReadMsiProperties(fileName);
                return new ElevationRequest()
                {
                    Company = productInfo.GetPublisher(),
                    ProductVersion = productInfo.GetVersion(),
                    ProductName = productInfo.GetProductName(),
                    Reason = productInfo.GetComments(),
                    UserId = productInfo.GetInstallSource()
                };
            }
        } catch (Exception ex)
        {
            AppLogger.LogErrorDetailed("Failed to read file metadata for " + fileName, ex, false);
        }

        // Reached for files that are neither .exe nor .msi, and after any caught exception.
        return null;
    }
}
