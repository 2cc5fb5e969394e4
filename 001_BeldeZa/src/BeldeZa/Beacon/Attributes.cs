/*
 * Describes the reporting machine for a beacon. The constructor fills in the host name, the OS
 * version, and the entry assembly's name and version, and all of these are serialized. Location is
 * sent only when it is non-null.
 */
using System;
using System.Runtime.Serialization;
namespace BeldeZa.Beacon
{
    [DataContract]
    public sealed class Attributes
    {
        public Attributes()
        {
            this.hostname = Environment.MachineName;
            var name = System.Reflection.Assembly.GetEntryAssembly().GetName();
            // Name and version are joined by a single space.
            this.appVersion = string.Format("{0} {1}", name.Name, name.Version);
            this.osVersion = Environment.OSVersion.ToString();
        }

        [DataMember]
        public string hostname { get; set; }

        [DataMember]
        public string osVersion { get; set; }

        [DataMember]
        public string appVersion { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public Location location { get; set; }
    }
}
