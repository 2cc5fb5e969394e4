/*
 * Serializable status report that pairs a uuid, kind, status and state with machine Attributes.
 * The constructors chain: the parameterless one stamps the current UTC time in milliseconds and
 * sets state to "active", then the overloads add uuid, status and optionally kind. After
 * deserialization, createdAt and timestamp are converted to DateTime values that are kept outside
 * the contract.
 */
using System;
using System.Runtime.Serialization;

namespace BeldeZa.Beacon
{
    [DataContract]
    public sealed class Beacon
    {
        /// <summary>
        /// Neither date field is serialized; they are filled only by the setters, the constructor
        /// (timestampDate) or OnDeserialized.
        /// </summary>
        private DateTime createdDate;
        private DateTime timestampDate;

        public Beacon()
        {
            this.attributes = new Attributes();
            this.timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The DateTime here is derived from the same millisecond value that is serialized, so
            // the two stay consistent for a newly built beacon.
            SetTimestampDate(DateTimeOffset.FromUnixTimeMilliseconds(this.timestamp).DateTime);
            this.state = "active";
        }

        public Beacon(string uuid) : this()
        {
            this.uuid = uuid;
        }

        public Beacon(String uuid, String status, String kind = null) : this(uuid)
        {
            this.status = status;
            // A null kind leaves kind unset instead of overwriting it.
            if (kind != null)
                this.kind = kind;
        }

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public string id { get; set; }

        /// <summary>
        /// Private, but still a data member, so the serializer reads it; its value is used only in
        /// OnDeserialized.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        private long createdAt { get; set; }

        [DataMember]
        public string uuid { get; set; }

        [DataMember]
        public long timestamp { get; set; }

        [DataMember]
        public string kind { get; set; }

        [DataMember]
        public string status { get; set; }

        [DataMember]
        public string state { get; set; }

        [DataMember]
        public Attributes attributes { get; set; }
        public override string ToString()
        {
            // Shows the created date, which is DateTime's default for a beacon that was built
            // locally rather than deserialized.
            return string.Format("{0} Beacon: {1} {2}, {3}", this.kind, this.status, this.uuid, this.GetCreatedDate());
        }
        public DateTime GetCreatedDate()
        {
            return this.createdDate;
        }
        public void SetCreatedDate(DateTime value)
        {
            this.createdDate = value;
        }
        public DateTime GetTimestampDate()
        {
            return this.timestampDate;
        }
        public void SetTimestampDate(DateTime value)
        {
            this.timestampDate = value;
        }
        //Deserialize the created at field
        [OnDeserialized]
        private void OnDeserialized(StreamingContext _)
        {
            // Incoming values are treated as nanoseconds: dividing by 1,000,000 gives
            // milliseconds, so 1,700,000,000,000,000,000 becomes 1,700,000,000,000 ms.
            SetCreatedDate(DateTimeOffset.FromUnixTimeMilliseconds(createdAt / 1000000).DateTime);
            SetTimestampDate(DateTimeOffset.FromUnixTimeMilliseconds(this.timestamp / 1000000).DateTime);
        }
    }
}
