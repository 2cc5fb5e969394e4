/*
 * Serializable description of an executable in an elevation request, covering path, size,
 * signature, version resource fields and certificate entries. Hashes travel as a list of
 * kind/value pairs under the name "hash". After deserialization, the MD5 and SHA-256 values are
 * copied out of that list into private, unserialized fields that are read through GetMd5 and
 * GetSha256. A missing arguments value is normalized to an empty string.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BeldeZa.Beacon
{
    [DataContract]
    public sealed class ElevateExecutable
    {
        [DataMember]
        public string filepath;

        /// <summary>
        /// Serialized under the name "hash" rather than the field name.
        /// </summary>
        [DataMember(Name = "hash")]
        public List<ElevatedHashInfo> hashes;

        [DataMember]
        public string version;

        [DataMember]
        public string publisher;

        [DataMember]
        public string signature;

        [DataMember]
        public string source;

        [DataMember]
        public long size;

        // Command line arguments passed to the executable
        [DataMember]
        public string arguments;

        // List of Certificate entries when certificate in hash
        [DataMember(EmitDefaultValue =false)]
        public List<CertEntry> cert_entries;

        [DataMember]
        public string product_name;

        [DataMember]
        public string filename;

        [DataMember]
        public string file_version;

        [DataMember]
        public string internal_name;

        [DataMember]
        public string copyright;

        [DataMember]
        public string description;

        /// <summary>
        /// Not data members: they are set by the setters or derived from hashes in OnDeserialized.
        /// </summary>
        private string md5;
        private string sha256;

        public string GetMd5()
        {
            return md5;
        }

        public void SetMd5(string value)
        {
            md5 = value;
        }

        public string GetSha256()
        {
            return sha256;
        }

        public void SetSha256(string value)
        {
            sha256 = value;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext _)
        {
            // Kind is compared in lower case, so "SHA256" also matches. Other kinds are ignored,
            // and if a kind repeats, the later entry wins.
            foreach (var hash in hashes)
            {
                switch (hash.kind.ToLower())
                {
                    case "md5":
                        SetMd5(hash.value);
                        break;
                    case "sha256":
                        SetSha256(hash.value);
                        break;
                }
            }
            // Ensures callers see a non-null arguments string after deserialization.
            if (arguments == null)
            {
                arguments = string.Empty;
            }
        }
    }
}
