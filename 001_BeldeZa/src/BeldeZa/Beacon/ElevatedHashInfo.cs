/*
 * Holds a hash as a pair of strings: a kind label and its value.
 */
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
