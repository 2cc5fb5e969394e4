/*
 * JSON contracts for a stored elevation request and for a page of them. Deserialization turns the
 * Unix-second created_at and updated_at into DateTime values exposed through getters backed by
 * private setters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;


namespace BeldeZa.Beacon
{
    [DataContract]
    public sealed class ElevateStatus
    {
        [DataMember]
        public string action;
        [DataMember]
        public long created_at;
        [DataMember]
        public long updated_at;
        [DataMember]
        public long customer_id;
        [DataMember]
        public long environment_id;
        [DataMember]
        public ElevateExecutable executable;
        [DataMember]
        public string guid;
        [DataMember]
        public string origin;
        [DataMember]
        public string request_reason;
        [DataMember]
        public ElevateReturnResolution resolution;
        [DataMember]
        public string state;
        [DataMember]
        public string status;
        [DataMember]
        public UserDetails user_details;
        [DataMember]
        public string user_id;

        /// <summary>
        /// These stay DateTime.MinValue when the matching timestamp is zero or the object was built
        /// in code.
        /// </summary>
        DateTime createdAt;
        DateTime updatedAt;

        public DateTime GetCreatedDateTime()
        {
            return this.createdAt;
        }


        void SetCreatedDateTime(DateTime createdAt)
        {
            this.createdAt = createdAt;
        }


        public DateTime GetUpdatedDateTime()
        {
            return this.updatedAt;
        }


        void SetUpdatedDateTime(DateTime updatedAt)
        {
            this.updatedAt = updatedAt;
        }


        [OnDeserialized]
        void deserializedConverter(StreamingContext context)
        {
            // Zero is treated as absent; for example, 3600 becomes one hour past the Unix epoch,
            // with DateTimeKind unspecified.
            if (created_at != 0)
            {
                SetCreatedDateTime(DateTimeOffset.FromUnixTimeSeconds(created_at).DateTime);
            }
            if (updated_at != 0)
            {
                SetUpdatedDateTime(DateTimeOffset.FromUnixTimeSeconds(updated_at).DateTime);
            }
        }

        public override string ToString()
        {
            // Reads executable.filepath, so executable must be set before this is called.
            return "Action: " + this.action + ", State: " + this.state + ", Status: " + this.status + ", Executable: " + this.executable.filepath + "";
        }
    }


    /// <summary>
    /// One page of results: items plus total, which is read from the JSON rather than derived from
    /// items.Count.
    /// </summary>
    [DataContract]
    public sealed class ElevateStatuses
    {
        [DataMember]
        public List<ElevateStatus> items;
        [DataMember]
        public int total;
    }
}
