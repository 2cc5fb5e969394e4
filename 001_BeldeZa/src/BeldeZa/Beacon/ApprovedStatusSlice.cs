/*
 * Serializable summary of an approved elevation. The constructor copies the user, executable path,
 * SHA-256 and resolution time out of an ElevateStatus. After deserialization, resolved_at (Unix
 * seconds) is turned into resolvedTime.
 */
using System;
using System.Runtime.Serialization;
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
        public ApprovedStatusSlice(ElevateStatus request)
        {
            this.user_id = request.user_id;
            this.filepath = request.executable.filepath;
            this.sha256 = request.executable.GetSha256();
            this.resolved_at = request.resolution.resolved_at;
        }
        [OnDeserialized]
        private void OnDeserialized(StreamingContext _) {
            // A zero resolved_at means unset, so resolvedTime keeps DateTime's default value
            // rather than becoming the 1970 epoch.
            if(resolved_at != 0)
            {
                resolvedTime = DateTimeOffset.FromUnixTimeSeconds(resolved_at).DateTime;
            }
        }
        /// <summary>
        /// Not a data member, so it is never serialized; only OnDeserialized sets it, and the
        /// constructor leaves it at its default.
        /// </summary>
        public DateTime resolvedTime;
    }
}
