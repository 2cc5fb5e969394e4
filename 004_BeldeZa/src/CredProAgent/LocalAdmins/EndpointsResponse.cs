/*
 * Holds an endpoint's identifier, machine GUID, kind, host name, customer id and last-used value,
 * each serialized under its property name because no DataMember Name is given.
 */
using System.Runtime.Serialization;

namespace CredProAgent.LocalAdmins
{
    [DataContract]
    public sealed class EndpointsResponse
    {
        private string _identifier;
        private string _machine_guid;
        private string _kind;
        private string _host_name;
        private ulong _customer_id;
        private ulong _last_used_at;
        
        [DataMember]
        public string identifier
        {
            get { return _identifier; }
            set { _identifier = value; }
        }

        [DataMember]
        public string machine_guid
        {
            get { return _machine_guid; }
            set { _machine_guid = value; }
        }

        [DataMember]
        public string kind
        {
            get { return _kind; }
            set { _kind = value; }
        }

        [DataMember]
        public string host_name
        {
            get { return _host_name; }
            set { _host_name = value;}
        }

        /// <summary>
        /// Unsigned 64-bit, so ids up to 18,446,744,073,709,551,615 fit but no negative value can.
        /// </summary>
        [DataMember]
        public ulong customer_id
        {
            get { return _customer_id; }
            set { _customer_id = value;}
        }

        /// <summary>
        /// Zero is the value when this field is missing from the input.
        /// </summary>
        [DataMember]
        public ulong last_used_at
        {
            get { return _last_used_at; }
            set { _last_used_at = value;}
        }
    }
}
