/*
 * Wraps a serialized list of ElevateStatus items together with an integer total.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BeldeZa.Beacon {
    [DataContract]
    public sealed class ElevateStatuses {
        [DataMember] public List<ElevateStatus> items;
        [DataMember] public int total;
    }
}
