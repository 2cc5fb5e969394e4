/*
 * Wraps a single Response string; ToString returns it directly, so it yields null when Response
 * was never set.
 */
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;


namespace BeldeZa.Beacon
{
    [DataContract]
    public sealed class PingPayload
    {
        string _response;

        [DataMember]
        public string Response
        {
            get { return this._response; }
            set { this._response = value; }
        }

        public override string ToString()
        {
            return this.Response;
        }
    }
}
