using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.IO;

namespace BeldeZa.CredProAgent
{
    //
    // A block of data written by the end user containing the path / arguments of the
    // executable they wish to have executed with administrative rights.
    //
    // This block is returned by CredProAgent to make a request for elevation. Once
    // CredPro confirms the request was processed, CredProAgent will be instructed
    // to use this block to attempt to launch the requested executable.
    //
    [DataContract]
    internal sealed class ElevateBlockPayload
    {
        [DataMember]
        public String block { get; set; }

        [DataMember]
        public uint blocksize { get; set; }

        [DataMember]
        public string reason { get; set; }

        //
        // Fixup the decoded padded base64 block and evaluate length
        //
        [OnDeserialized()]
        private void FixupMembers(StreamingContext unused)
        {
            // decode and verify the block
            SetBlockBytes(Convert.FromBase64String(block));

            // failure to match length means bad block during protocol
            if (GetBlockBytes().Length != blocksize)
            {
                // The decoded byte count must equal blocksize. For example, a 4-character base64
                // string decodes to 3 bytes, so blocksize must be 3. A null or malformed block
                // throws from FromBase64String, and either failure makes ReadObject fail.
                throw new FormatException("blocksize");
            }
        }

        //
        // Raw block data
        //
        private byte[] rawblock;

        /// <summary>
        /// rawblock is not a data member. It stays null until the deserialization fixup or
        /// SetBlockBytes sets it.
        /// </summary>
        public byte[] GetBlockBytes()
        {
            return this.rawblock;
        }

        public void SetBlockBytes(byte[] b)
        {
            this.rawblock = b;
        }

        //
        // Create from JSON string
        //
        public static ElevateBlockPayload FromJson(string s)
        {
            var mem = new MemoryStream(Encoding.UTF8.GetBytes(s));
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(ElevateBlockPayload));
                return (ElevateBlockPayload)serializer.ReadObject(mem);
            }

            finally
            {
                // The stream is disposed even when ReadObject throws.
                mem.Dispose();
            }
        }
    }
}
