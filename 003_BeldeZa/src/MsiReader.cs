/*
 * Reads installer package properties into a ProductInfo. A read-only database query collects the
 * listed properties, then reflection copies each one whose name matches a public ProductInfo
 * property. Any failure opening or querying the package returns a ProductInfo with every field
 * null.
 */
using System;
using System.Collections.Generic;

using Microsoft.Deployment.WindowsInstaller;


sealed class MsiReader
{
    // MSI Database properties queried from an installer package
    protected static readonly string[] MsiPropertyNames = new string[] {
        "ProductName",
        "ProductVersion",
        "Manufacturer",
        "ProductCode",
        "AllUsers"
    };


    public static ProductInfo ReadMsiProperties(string filename)
    {
        ProductInfo output = new ProductInfo();
        IDictionary<string, string> query = null;

        int stringDataLength = 512;
        System.Text.StringBuilder stringData = new System.Text.StringBuilder(stringDataLength);
        int languageLength = 0;

        MsiWrapper.MsiGetFileVersion(filename, stringData, ref stringDataLength, null, ref languageLength);
        if(!_isInstallerQueryPropertiesValid(filename, out query))
        {
            // An unreadable package yields the empty ProductInfo rather than null, so callers
            // never get null from this method.
            return output;
        }

        Type type = output.GetType();
        foreach (string key in query.Keys)
        {
            // Only ProductName, ProductVersion and Manufacturer match ProductInfo properties;
            // ProductCode and AllUsers are dropped.
            if (type.GetProperty(key) != null)
            {
                type.InvokeMember(key, System.Reflection.BindingFlags.SetProperty, null, output, new object[] { query[key] });
            }
        }

        return output;
    }


    private static bool _isInstallerQueryPropertiesValid(string filename, out IDictionary<string, string> output)
    {
        try
        {
            output = new Dictionary<string, string>();

            using (Database db = new Database(filename, DatabaseOpenMode.ReadOnly))
            {
                foreach (string query in MsiPropertyNames)
                {
                    string value = db.ExecutePropertyQuery(query);
                    // Empty or missing properties are skipped, so the dictionary holds only values
                    // actually present in the package.
                    if (!String.IsNullOrEmpty(value))
                    {
                        output[query] = value;
                    }
                }
                return true;
            }
        } catch
        {
            output = null;
        }
        return false;
    }
}        
