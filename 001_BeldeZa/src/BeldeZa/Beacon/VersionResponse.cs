/*
 * Carries version and build details as string properties. Created is also kept as text and is
 * never parsed as a date.
 */
using System.Runtime.Serialization;

namespace BeldeZa.Beacon
{
    [DataContract]
    public sealed class VersionResponse
    {
        [DataMember]
        public string Branch { get; set; }

        [DataMember]
        public string BuildInfo { get; set; }

        [DataMember]
        public string Created { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Joins all six properties into one labelled line. A null property shows as empty text
        /// after its label.
        /// </summary>
        public override string ToString()
        {
            return $"Name = {Name}, Version = {Version}, Branch = {Branch}, BuildInfo = {BuildInfo}, Description = {Description}, Created = {Created}";
        }
    }
}
