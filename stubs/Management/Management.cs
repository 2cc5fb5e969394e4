// Stand-in for System.Management (WMI), whose Mono copy throws on every query; only the members
// the service calls. A WQL query "SELECT <property> FROM <class>" is answered for the classes
// below from this machine's own files; any other class or query has no rows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!properties.TryGetValue(propertyName, out value))
                throw new ManagementException("Not found: " + propertyName);
            return value;
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public sealed class ManagementObjectCollection
    {
        private readonly List<ManagementBaseObject> rows;

        internal ManagementObjectCollection(List<ManagementBaseObject> rows)
        {
            this.rows = rows;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(rows.GetEnumerator());
        }

        public sealed class ManagementObjectEnumerator : IDisposable
        {
            private List<ManagementBaseObject>.Enumerator rows;

            internal ManagementObjectEnumerator(List<ManagementBaseObject>.Enumerator rows)
            {
                this.rows = rows;
            }

            public ManagementBaseObject Current
            {
                get { return rows.Current; }
            }

            public bool MoveNext()
            {
                return rows.MoveNext();
            }

            public void Dispose()
            {
                rows.Dispose();
            }
        }
    }

    public sealed class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var rows = new List<ManagementBaseObject>();
            Match match = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            Dictionary<string, object> row = match.Success ? ReadClass(match.Groups[2].Value) : null;
            if (row != null)
                rows.Add(new ManagementBaseObject(row));
            return new ManagementObjectCollection(rows);
        }

        private static Dictionary<string, object> ReadClass(string className)
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            switch (className.ToLowerInvariant())
            {
                case "win32_computersystem":
                    row["Name"] = Environment.MachineName;
                    return row;
                case "win32_computersystemproduct":
                    row["UUID"] = ReadFile("/sys/class/dmi/id/product_uuid") ?? ReadFile("/etc/machine-id");
                    return row;
                case "win32_bios":
                    row["SerialNumber"] = ReadFile("/sys/class/dmi/id/product_serial");
                    return row;
                case "win32_operatingsystem":
                    row["SerialNumber"] = ReadFile("/etc/machine-id");
                    row["Caption"] = Environment.OSVersion.VersionString;
                    return row;
            }
            return null;
        }

        private static string ReadFile(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
        }
    }
}
