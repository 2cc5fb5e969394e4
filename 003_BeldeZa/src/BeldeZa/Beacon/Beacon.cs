/*
 * Defines the JSON contracts for a beacon. Beacon carries identity, kind, status and state, plus
 * an Attributes block that describes the host and may hold a Location. Constructors stamp the
 * current time in milliseconds and set the default state. The deserialization hook converts the
 * stored nanosecond counts into DateTime values kept outside the contract.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.Reflection;


namespace BeldeZa.Beacon
{
    [DataContract]
    public sealed class Attributes
    {
        string _hostname;
        string _osVersion;
        string _appVersion;
        Location _location;

        public Attributes()
        {
            this.hostname = Environment.MachineName;
            var name = Assembly.GetEntryAssembly().GetName();
            this.appVersion = String.Format("{0} ({1})", name.Name, name.Version);
            this.osVersion = Environment.OSVersion.ToString();
        }

        [DataMember]
        public string hostname
        {
            get { return this._hostname; }
            set { this._hostname = value;  }
        }

        [DataMember]
        public string osVersion
        {
            get { return this._osVersion; }
            set { this._osVersion = value; }
        }

        [DataMember]
        public string appVersion
        {
            get { return this._appVersion; }
            set { this._appVersion = value; }
        }

        /// <summary>
        /// EmitDefaultValue false drops location from the output while it is null.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public Location location
        {
            get { return this._location; }
            set { this._location = value; }
        }
    }


    [DataContract]
    // Marks a type for serialization
    public sealed class Beacon
    {

        string _id;
        long _createdAt;
        string _uuid;
        long _timestamp;
        string _kind;
        string _status;
        string _state;
        Attributes _attributes;

        /// <summary>
        /// These are not data members; they are set only through the setters, the constructor or
        /// the deserialization hook.
        /// </summary>
        DateTime createdTime;
        DateTime timestampTime;

        /// <summary>
        /// DataContractJsonSerializer does not run constructors, so these defaults and the
        /// attributes block apply only to beacons built in code.
        /// </summary>
        public Beacon()
        {
            this._attributes = new Attributes();
            // timestamp is in Unix milliseconds here, and timestampTime is set from the same value
            // so the two agree.
            this.timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            SetTimestampDateTime(DateTimeOffset.FromUnixTimeMilliseconds(this.timestamp).DateTime);
            this.state = "healthy";
        }

        public Beacon(string uuid) : this()
        {
            this.uuid = uuid;
        }

        /// <summary>
        /// A null kind leaves kind unset.
        /// </summary>
        public Beacon(string uuid, string status, string kind = null) : this(uuid)
        {
            this.status = status;
            if (kind != null) this.kind = kind;
        }

        [DataMember(EmitDefaultValue=false, IsRequired=false)]
        public string id
        {
            get { return this._id; }
            set { this._id = value; }
        }

        /// <summary>
        /// This property is private but is still a data member; with EmitDefaultValue false, a zero
        /// value is left out of the output.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        private long createdAt
        {
            set { this._createdAt = value; }
            get { return this._createdAt; }
        }

        [DataMember]
        public string uuid
        {
            get { return this._uuid; }
            set { this._uuid = value; }
        }

        [DataMember]
        public long timestamp
        {
            get { return this._timestamp; }
            set { _timestamp = value; }
        }

        [DataMember]
        public string kind
        {
            get { return this._kind; }
            set { this._kind = value; }
        }

        [DataMember]
        public string status
        {
            get { return this._status; }
            set { this._status = value; }
        }

        [DataMember]
        public string state
        {
            get { return this._state; }
            set { this._state = value; }
        }

        [DataMember]
        public Attributes attributes
        {
            get { return this._attributes; }
            set { this._attributes = value; }
        }


        /// <summary>
        /// Created shows createdTime, which stays DateTime.MinValue for beacons built in code
        /// unless SetCreatedDateTime is called.
        /// </summary>
        public override string ToString()
        {
            return String.Format("Kind: {0}, Status: {1}, UUID: {2}, Created: {3}", kind, status, uuid, GetCreatedDateTime());
        }


        public DateTime GetCreatedDateTime()
        {
            return createdTime;
        }


        public void SetCreatedDateTime(DateTime createdTime)
        {
            this.createdTime = createdTime;
        }


        public DateTime GetTimestampDateTime()
        {
            return timestampTime;
        }


        public void SetTimestampDateTime(DateTime timestampTime)
        {
            this.timestampTime = timestampTime;
        }


        /// <summary>
        /// Divides by 1,000,000, treating createdAt and timestamp as nanoseconds; for example,
        /// 5,000,000,000 becomes 5,000 ms, five seconds after the Unix epoch. A missing createdAt
        /// of 0 gives the epoch itself.
        /// </summary>
        [OnDeserialized()]
        void deserializedConverter(StreamingContext context)
        {
            SetCreatedDateTime(DateTimeOffset.FromUnixTimeMilliseconds(this.createdAt / 1000000).DateTime);
            SetTimestampDateTime(DateTimeOffset.FromUnixTimeMilliseconds(this.timestamp / 1000000).DateTime);
        }

    }
}
