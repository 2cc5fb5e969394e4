/*
 * Serializable summary of an approved request, either copied from an ElevateStatus or read from
 * JSON. resolved_at holds Unix seconds, and only deserialization converts it into ResolvedAt.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Security.Cryptography;


namespace BeldeZa.Beacon
{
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
        public DateTime ResolvedAt;

        public ApprovedStatusSlice(ElevateStatus data)
        {
            this.user_id = data.user_id;
            this.filepath = data.executable.filepath;
            this.sha256 = data.executable.GetSha256();
            this.resolved_at = data.resolution.resolved_at;
        }

        [OnDeserialized]
        void deserializedConverter(StreamingContext context)
        {
            // Zero means unresolved and leaves ResolvedAt at DateTime.MinValue; for example, 90
            // becomes 1 minute 30 seconds past the Unix epoch.
            if (this.resolved_at != 0)
            {
                this.ResolvedAt = DateTimeOffset.FromUnixTimeSeconds(this.resolved_at).DateTime;
            }
        }
    }
}
