/*
 * Describes the user behind a request as data-contract fields that serialize under their own
 * snake_case names.
 */
using System.Runtime.Serialization;

namespace BeldeZa.Beacon {
    [DataContract]
    public sealed class UserDetails {
        /// <summary>
        /// EmitDefaultValue = false means a directory_id of 0 is left out of the serialized output
        /// instead of being written as 0.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public long directory_id;
        [DataMember]
        public string domain;
        [DataMember]
        public string kind;
        [DataMember]
        public string machine;
        [DataMember]
        public string user_principal_name;
        [DataMember]
        public string ip_internal;
    }
}
