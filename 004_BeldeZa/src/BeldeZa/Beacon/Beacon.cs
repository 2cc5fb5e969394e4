/*
 * Defines serializable records around beacons: Beacon carries uuid, kind, status and state plus
 * host Attributes, while ApprovedStatusSlice and CertEntry are smaller records. Unix numbers
 * travel on the wire, and matching DateTime values are kept outside the contract and rebuilt in
 * OnDeserialized hooks.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace BeldeZa.Beacon
{
    /// <summary>
    /// Flat copy of an ElevateStatus: its user, executable path and hash, and resolution time in
    /// Unix seconds.
    /// </summary>
    [DataContract]
    public sealed class ApprovedStatusSlice
    {
        [DataMember]
        public string user_id;
        
        [DataMember]
        public string filepath;
        
        [DataMember]
        public string sha256;

        [DataMember]
        public long resolved_at;
        
        /// <summary>
        /// Not a data member, so it is never serialized; the constructor leaves it at its default
        /// and only OnDeserialized fills it.
        /// </summary>
        public DateTime resolvedAtDateTime;

        public ApprovedStatusSlice(ElevateStatus status)
        {
            this.user_id = status.user_id;
            this.filepath = status.executable.filepath;
            this.sha256 = status.executable.GetSha256();
            this.resolved_at = status.resolution.resolved_at;
        }
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            // Zero means no resolution time arrived, so the DateTime stays at DateTime.MinValue; a
            // value of 60 becomes one minute past the Unix epoch.
            if (resolved_at != 0)
            {
                resolvedAtDateTime = DateTimeOffset.FromUnixTimeSeconds(resolved_at).DateTime;
            }
        }
    }

    [DataContract]

    public sealed class Attributes
    {
        private string _hostname;
        private string _osVersion;
        private string _appVersion;
        private Location _location;

        /// <summary>
        /// Captures the machine name, the entry assembly's name and version, and the OS version
        /// string at construction; location stays null and is then left out of the output.
        /// </summary>
        public Attributes()
        {
            this.hostname = Environment.MachineName;

            var assemblyName = Assembly.GetEntryAssembly().GetName(); //use the version of the entry assembly, not the version of this lib
            this.appVersion = String.Format(StringTable.DecodeString(849656456), assemblyName.Name, assemblyName.Version);
            this.osVersion = Environment.OSVersion.ToString();
        }

        [DataMember]
        public string hostname
        {
            get { return _hostname; }
            set { _hostname = value; }
        }

        [DataMember]
        public string osVersion
        {
            get { return _osVersion; }
            set { _osVersion = value; }
        }

        [DataMember]
        public string appVersion
        {
            get { return _appVersion; }
            set { _appVersion = value; }
        }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public Location location
        {
            get { return _location; }
            set { _location = value; }
        }
    }

    /// <summary>
    /// Constructors chain down to the parameterless one, so every new Beacon gets attributes, a
    /// timestamp and a state before uuid, status and kind are applied.
    /// </summary>
    [DataContract]
    public class Beacon
    {
        private string _id;
        private long _createdAt;
        private string _uuid;
        private long _timestamp;
        private string _kind;
        private string _status;
        private string _state;
        private Attributes _attributes;
        private DateTime _createdAtDate = DateTime.MinValue;
        private DateTime _timestampDate = DateTime.MinValue;

        public Beacon()
        {
            attributes = new Attributes();
            // Timestamp is held as Unix milliseconds in UTC and mirrored into _timestampDate right
            // away.
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            SetTimestampDate(DateTimeOffset.FromUnixTimeMilliseconds(this.timestamp).DateTime);
            state = StringTable.DecodeString(849656747);
        }

        public Beacon(string uuid) : this()
        {
            this.uuid = uuid;
        }

        public Beacon(string uuid, string status, string kind = null) : this(uuid)
        {
            this.status = status;
            if (kind != null)
            {
                this.kind = kind;
            }
        }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Private but still serialized because it carries DataMember; a zero value is omitted, and
        /// callers read it only through GetCreatedAtDate after OnDeserialized.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        private long createdAt
        {
            get { return _createdAt; }
            set { _createdAt = value; }
        }

        [DataMember]
        public string uuid
        {
            get { return _uuid; }
            set { _uuid = value; }
        }

        [DataMember]
        public long timestamp
        {
            get { return _timestamp; }
            set { _timestamp = value; }
        }

        [DataMember]
        public string kind
        {
            get { return _kind; }
            set { _kind = value; }
        }

        [DataMember]
        public string status
        {
            get { return _status; }
            set { _status = value; }
        }
        
        [DataMember]
        public string state
        {
            get { return _state; }
            set { _state = value; }
        }

        [DataMember]
        public Attributes attributes
        {
            get { return _attributes; }
            set { _attributes = value; }
        }

        public override string ToString()
        {
            // The created date shows as DateTime.MinValue unless it was set or deserialized.
            return String.Format(StringTable.DecodeString(849656729), this.kind, this.status, this.uuid, this.GetCreatedAtDate());
        }

        public DateTime GetCreatedAtDate()
        {
            return _createdAtDate;
        }

        public void SetCreatedAtDate(DateTime value)
        {
            _createdAtDate = value;
        }

        public DateTime GetTimestampDate()
        {
            return _timestampDate;
        }

        public void SetTimestampDate(DateTime value)
        {
            _timestampDate = value;
        }
        
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            // Incoming values are divided by 1,000,000 before being read as milliseconds, so the
            // wire values are taken as nanoseconds; 5,000,000,000 becomes 5,000 ms, five seconds
            // after the Unix epoch, and an absent createdAt gives the epoch itself.
            this.SetCreatedAtDate(DateTimeOffset.FromUnixTimeMilliseconds(createdAt / 1000000).DateTime);
            this.SetTimestampDate(DateTimeOffset.FromUnixTimeMilliseconds(timestamp / 1000000).DateTime);
        }
    }

    /// <summary>
    /// Certificate details as three strings, publisher, issuer and thumbprint, each null until
    /// assigned.
    /// </summary>
    [DataContract]
    public sealed class CertEntry
    {
        [DataMember]
        public string publisher;
        [DataMember]
        public string issuer;
        [DataMember]
        public string thumbprint;
        public CertEntry()
        {
        }
    }
}
