/*
 * Latitude and longitude as doubles, both 0 until set; Attributes carries this as an optional
 * member that is omitted while null.
 */
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;


namespace BeldeZa.Beacon
{
    [DataContract]
    public sealed class Location
    {
        double _latitude;
        double _longitude;

        [DataMember]
        public double latitude
        {
            get { return this._latitude; }
            set { this._latitude = value; }
        }

        [DataMember]
        public double longitude
        {
            get { return this._longitude; }
            set { this._longitude = value; }
        }
    }
}
