/*
 * Builds beacon payloads for agent start and stop and for system hibernate, offline and online
 * events. Each static factory passes a type string and a matching BeaconType to the constructor.
 * The constructor fills the base Beacon with the machine fingerprint and a fixed string, then
 * stores the enum in a nested Custom object. Custom records AD domain, a stored version value, the
 * local IP and the runtime version when it is built. On serialization the enum is written by name
 * under credpro_beacon_type.
 */
using System;
using System.Runtime.Serialization;
using BeldeZa.Beacon;

namespace BeldeZa.CredProAgent
{
    [DataContract]
    internal sealed class CredProBeaconPayload :
        Beacon.Beacon
    {
        //
        // Agent beaconing event
        //
        public enum BeaconType
        {
            /// <summary>
            /// Unknown is zero, so it is the default for a new Custom and the fallback when a
            /// serialized name cannot be parsed.
            /// </summary>
            Unknown = 0,
            /// <summary>
            /// Values after Unknown number from 1 upward. They are written by name rather than
            /// number, so renaming a member changes the serialized text.
            /// </summary>
            AgentStartup,
            AgentStop,
            SystemHibernate,
            SystemOffline,
            SystemOnline
        }

        /// <summary>
        /// The field initializer runs before the constructor body, so custom is non-null when the
        /// constructor sets the beacon type.
        /// </summary>
        private Custom customPayload = new Custom();

        //
        // Construct the base beacon and set our custom parameters.
        //
        public CredProBeaconPayload(
            string type,
            BeaconType credprobeacontype) :
            base(MachineSettings.GetInstance().GetMachineFingerprint(), type, StringTable.Get(849654132))
        {
            // Goes through the private custom property, which returns the Custom created by the
            // field initializer.
            custom.SetBeaconType(credprobeacontype);
        }

        //
        // Generate a CredPro startup event
        //
        public static CredProBeaconPayload CreateAgentStartup()
        {
            // Every factory pairs one StringTable entry with one enum value. The two are set
            // independently, so a new event needs both an entry and a factory.
            return new CredProBeaconPayload(
                StringTable.Get(849654119),
                BeaconType.AgentStartup);
        }

        //
        // Generate a CredPro service stop event
        //
        public static CredProBeaconPayload CreateAgentStop()
        {
            return new CredProBeaconPayload(
                StringTable.Get(849654108),
                BeaconType.AgentStop);
        }

        //
        // Generate a CredPro system hibernate event
        //
        public static CredProBeaconPayload CreateSystemHibernate()
        {
            return new CredProBeaconPayload(
                StringTable.Get(849654089),
                BeaconType.SystemHibernate);
        }

        //
        // Generate a CredPro system offline event
        //
        public static CredProBeaconPayload CreateSystemOffline()
        {
            return new CredProBeaconPayload(
                StringTable.Get(849654050),
                BeaconType.SystemOffline);
        }

        //
        // Generate a CredPro system online event
        //
        public static CredProBeaconPayload CreateSystemOnline()
        {
            return new CredProBeaconPayload(
                StringTable.Get(849654017),
                BeaconType.SystemOnline);
        }

        //
        // Custom CredPro payload
        //
        [DataMember]
        private Custom custom
        {
            // This is private yet marked DataMember, so the serializer reads and writes it as
            // custom.
            get { return customPayload; }
            set { this.customPayload = value; }
        }

        //
        // Custom CredPro root object.
        //
        [DataContract]
        public sealed class Custom
        {
            private BeaconType beaconType = BeaconType.Unknown;
            /// <summary>
            /// These initializers read machine state once per Custom instance, so a payload carries
            /// the values from when it was created, not from when it is sent.
            /// </summary>
            private string adDomain = DeviceInfo.GetAdDomain();
            private string azureAd = VersionHelper.GetStoredValue();
            private string ipInternal = MachineSettings.GetInstance().GetIpAddress();
            private string runtime;

            public Custom()
            {
                // Uses the public setter, so Runtime is set as soon as the object exists.
                Runtime = VersionHelper.GetFullVersion();
            }

            //
            // AD domain name (if applicable)
            //
            [DataMember]
            public string ADDomain
            {
                get { return adDomain; }
                set { this.adDomain = value; }
            }

            //
            // Runtime version
            //
            [DataMember]
            public string Runtime
            {
                get { return runtime; }
                set { this.runtime = value; }
            }

            //
            // AAD join state
            //
            [DataMember]
            public string AzureAD
            {
                get { return azureAd; }
                set { this.azureAd = value; }
            }

            //
            // Enumeration marshalled as string (underlie enum unrecognized)
            //
            public BeaconType GetBeaconType()
            {
                return this.beaconType;
            }

            public void SetBeaconType(BeaconType ev)
            {
                this.beaconType = ev;
            }

            //
            // Agent beaconing event as string
            //
            [DataMember(Name = ("credpro_beacon_type"))]
            private string CredProAgentBeaconTypeString
            {
                // ToString gives the member name, for example SystemOnline. A value outside the
                // enum comes out as its digits.
                get
                {
                    // need non-null enumeration name
                    return this.GetBeaconType().ToString();
                }

                // TryParse ignores case, so "systemonline" becomes SystemOnline. It also accepts
                // numeric text such as "3", which gives SystemHibernate. Any text that fails to
                // parse stores Unknown instead of throwing.
                set
                {
                    // convert box
                    BeaconType ev;

                    // use enumeration name
                    SetBeaconType(Enum.TryParse<BeaconType>(value, true, out ev) ? ev : BeaconType.Unknown);
                }
            }

            //
            // IP address of local physical interface (new scheme)
            //
            [DataMember]
            public string ip_internal
            {
                // Without a Name on DataMember, this is serialized under the property name
                // ip_internal.
                get { return this.ipInternal; }
                set { this.ipInternal = value; }
            }
        }
    }
}
