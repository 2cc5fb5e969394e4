/*
 * Wraps a single Response string, which ToString returns unchanged, including when it is null.
 */
using System.Runtime.Serialization;

namespace BeldeZa.Beacon
{
    [DataContract]
    public sealed class PingPayload
    {
        [DataMember]
        public string Response { get; set; }

        public override string ToString()
        {
            return Response;
        }
    }
}
