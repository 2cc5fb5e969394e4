/*
 * Serializable resolution of an elevation request: when and by what it was resolved, how long it
 * stays valid, and the findings reason.
 */
using System.Runtime.Serialization;

namespace BeldeZa.Beacon
{
    [DataContract]
    public sealed class ElevateReturnResolution
    {
        /// <summary>
        /// Read as Unix seconds by ApprovedStatusSlice.
        /// </summary>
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
