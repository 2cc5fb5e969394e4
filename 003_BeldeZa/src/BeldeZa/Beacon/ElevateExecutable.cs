/*
 * JSON contract for an executable under review. Deserialization lifts the md5 and sha256 entries
 * of the hash list into private fields that are read through getters, and turns null arguments
 * into an empty string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;


namespace BeldeZa.Beacon
{
    [DataContract]
    public sealed class ElevateExecutable
    {
        [DataMember]
        public string filepath;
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
        [DataMember]
        public string arguments;
        /// <summary>
        /// Omitted from the output when null, which ElevatePayload uses for files without
        /// signatures.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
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
        /// These are not data members, so only the setters or the deserialization hook fill them.
        /// </summary>
        string Sha256;
        string Md5;



        public string GetSha1()
        {
            return this.Md5;
        }
        public void SetSha1(string md5)
        {
            this.Md5 = md5;
        }

        public string GetSha256()
        {
            return this.Sha256;
        }
        public void SetSha256(string sha256)
        {
            this.Sha256 = sha256;
        }

        [OnDeserialized()]
        void deserializedConverter(StreamingContext context)
        {
            foreach (ElevatedHashInfo info in hashes)
            {
                // Kinds match case-insensitively, so SHA256 counts as sha256; other kinds are
                // ignored, and a later entry of the same kind overwrites an earlier one.
                switch (info.kind.ToLower()) { 
                    case "md5": SetSha1(info.value); continue;
                    case "sha256": SetSha256(info.value); continue;
                }
            }
            if (arguments == null) this.arguments = String.Empty;
        }
    }
}
