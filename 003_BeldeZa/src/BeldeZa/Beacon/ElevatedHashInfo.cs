/*
 * One hash entry: the algorithm name in kind, such as md5 or sha256, and its value.
 */
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;


namespace BeldeZa.Beacon
{
    [DataContract]
    public sealed class ElevatedHashInfo
    {
        [DataMember]
        public string kind;
        [DataMember]
        public string value;
    }
}
