/*
 * Reads product properties from a Windows Installer database and copies them onto a PackageDetails
 * by reflection. TryGetMSIProperties opens the package read-only and collects the non-empty values
 * of a fixed set of property names. ReadMsiProperties then sets each one whose name matches a
 * public property of PackageDetails. On any failure, an unfilled PackageDetails is returned.
 */
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;

internal sealed class MsiReader
{
    public MsiReader()
    {
    }

    /// <summary>
    /// Queried in this order. Only names that also exist as PackageDetails properties are ever
    /// applied.
    /// </summary>
    protected static readonly string[] MsiPropertyNames = { "ProductName", "VersionString", "Manufacturer", "Language", "ProductCode" };

    public static PackageDetails ReadMsiProperties(string installerPath)
    {
        var productInfo = new PackageDetails();
        int sb_size = 512;
        StringBuilder sb = new StringBuilder(sb_size);
        int cchBuf = 0;

        NativeMethods.MsiGetFileVersion(installerPath, sb, ref sb_size, null, ref cchBuf);


        // When the read fails, no properties are set and the PackageDetails keeps its defaults.
        if (TryGetMSIProperties(installerPath, out var propertyMap))
        {
            var type = productInfo.GetType();

            foreach (string key in propertyMap.Keys)
            {
                // Keys without a same-named public property on PackageDetails are skipped
                // silently; matching ones are set to the string value through InvokeMember.
                if (type.GetProperty(key) != null)
                {
                    type.InvokeMember(key, System.Reflection.BindingFlags.SetProperty, null, productInfo, new object[] { propertyMap[key] });
                }
            }
        }

        return productInfo;
    }

    private static bool TryGetMSIProperties(string installerPath, out IDictionary<string, string> properties)
    {
        // Any exception, including failure to open the database, is swallowed and reported only as
        // a false return with null properties.
        try
        {
            properties = new Dictionary<string, string>();
            using (var msi = new Microsoft.Deployment.WindowsInstaller.Database(installerPath, Microsoft.Deployment.WindowsInstaller.DatabaseOpenMode.ReadOnly))
            {
                foreach (string propertyName in MsiPropertyNames)
                {
                    string propertyValue = msi.ExecutePropertyQuery(propertyName);
                    // Empty or null values are left out, so they never overwrite PackageDetails
                    // defaults.
                    if (!string.IsNullOrEmpty(propertyValue))
                    {
                        properties[propertyName] = propertyValue;
                    }
                }
            }
            return true;
        }
        catch { }
        properties = null;
        return false;
    }
}
