// Stand-in for Microsoft.Deployment.WindowsInstaller (not served by the NuGet registry here); only
// the members the programs call. It hands the reading of an installer package's Property table on
// to msiinfo, from Debian's msitools package.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum DatabaseOpenMode { ReadOnly, Transact, Direct, Create, CreateDirect }

    public sealed class Database : IDisposable
    {
        readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public Database(string filePath, DatabaseOpenMode openMode)
        {
            if (!File.Exists(filePath)) throw new FileNotFoundException("Installer package not found", filePath);
            var start = new ProcessStartInfo("msiinfo", "export \"" + filePath + "\" Property")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process msiinfo = Process.Start(start))
            {
                string table = msiinfo.StandardOutput.ReadToEnd();
                msiinfo.WaitForExit();
                if (msiinfo.ExitCode != 0) throw new InvalidDataException("Not an installer package: " + filePath);
                // The export is tab-separated: a header of three lines, then one property a line.
                string[] lines = table.Split('\n');
                for (int i = 3; i < lines.Length; i++)
                {
                    string[] cells = lines[i].TrimEnd('\r').Split(new[] { '\t' }, 2);
                    if (cells.Length == 2) properties[cells[0]] = cells[1];
                }
            }
        }

        /// <summary>The value of the property, or null when the package has none.</summary>
        public string ExecutePropertyQuery(string property)
        {
            string value;
            return properties.TryGetValue(property, out value) ? value : null;
        }

        public void Dispose()
        {
        }
    }
}
