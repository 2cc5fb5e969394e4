/*
 * Signer summary for one Authenticode signature: simple publisher and issuer names plus the
 * certificate thumbprint.
 */
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;


namespace BeldeZa.Beacon
{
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
