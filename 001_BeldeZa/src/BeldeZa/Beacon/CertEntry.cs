/*
 * One signing certificate of an executable (publisher, issuer and thumbprint), filled in by
 * ElevatePayload.CreateFromFile.
 */
using BeldeZa;

namespace BeldeZa.Beacon
{
    using System.Runtime.Serialization;
    [DataContract]
    public sealed class CertEntry
    {
       [DataMember]
        public string publisher;
        [DataMember]
        public string issuer;
        [DataMember]
        public string thumbprint;
    }
}
