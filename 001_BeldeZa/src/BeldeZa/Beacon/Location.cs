/*
 * Holds a latitude and longitude pair, each serialized as a double-precision number.
 */
using System.Runtime.Serialization;

namespace BeldeZa.Beacon
{
    [DataContract]
    public sealed class Location
    {
        [DataMember]
        public double latitude { get; set; }

        [DataMember]
        public double longitude { get; set; }
    }
}
