/*
 * Groups elevation requests into three serialized collections: requests not yet sent, sent
 * requests held as ElevateStatus records, and approved requests.
 */
using BeldeZa.Beacon;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BeldeZa.CredProAgent
{
    [DataContract]
    internal sealed class PipeEUERequestData
    {
        [DataMember]
        public IEnumerable<UnsentEndUserElevation> UnsentRequests { get; set; }

        [DataMember]
        public IEnumerable<ElevateStatus> SentRequests { get; set; }

        [DataMember]
        public IEnumerable<ElevateStatus> ApprovedRequests { get; set; }
    }
}
