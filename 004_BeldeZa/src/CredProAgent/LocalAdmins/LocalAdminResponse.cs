/*
 * Result for one local admin: a SID string and an error text, each null when absent.
 */
using System.Runtime.Serialization;


namespace CredProAgent.LocalAdmins
{
    [DataContract]
    public sealed class LocalAdminResponse
    {
        [DataMember]
        public string sid;
        
        [DataMember]  
        public string error;
    }
}
