/*
 * Resolution block of an elevation status; ApprovedStatusSlice copies resolved_at from it and
 * reads that value as Unix seconds.
 */
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;


namespace BeldeZa.Beacon
{
    [DataContract]
    public sealed class ElevateReturnResolution
    {
        [DataMember]
        public long resolved_at;
        [DataMember]
        public long resolvable_id;
        [DataMember]
        public string resolvable_type;
        [DataMember]
        public long valid_until;
        [DataMember]
        public string findings_reason;
    }
}
