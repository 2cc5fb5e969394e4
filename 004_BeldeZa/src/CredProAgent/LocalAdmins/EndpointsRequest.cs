/*
 * Request body describing this endpoint: callers set identifier and agent_version, while host_name
 * defaults to the machine name and kind to a StringTable value.
 */
using System.Runtime.Serialization;

namespace CredProAgent.LocalAdmins
{
    [DataContract]
    public sealed class EndpointsRequest
    {
        private string _identifier;
        private string _agent_version;
        
        [DataMember]  
        public string identifier
        {
            get { return _identifier; }
            set { _identifier = value; }
        }
        
        [DataMember]
        public string host_name
        {
            get { return _host_name; }
            set { _host_name = value;}
        }
        
        private string _kind = StringTable.DecodeString(849650857);
        [DataMember]
        public string kind
        {
            get { return _kind; }
            set { _kind = value; }
        }

        [DataMember]
        public string agent_version
        {
            get { return _agent_version; }
            set { _agent_version = value; }
        }

        /// <summary>
        /// Field initializers run at construction whatever their position in the class, so
        /// host_name is filled before any setter runs; data-contract deserialization does not run
        /// them.
        /// </summary>
        private string _host_name = System.Environment.MachineName;
    }
}
