using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace BeldeZa.Beacon
{
    /// <summary>
    /// The claims of the cloud's access token: the endpoint it was issued to, the region, and the
    /// issue and expiry times in Unix seconds.
    /// </summary>
    [DataContract]
    public sealed class JWTPayload
    {
        [DataMember]
        public string sub;

        [DataMember]
        public string region;

        [DataMember]
        public long iat;

        [DataMember]
        public long exp;

        /// <summary>
        /// Reads the claims, the middle base64url part of the token. The signature is the cloud's
        /// to check.
        /// </summary>
        public static JWTPayload FromToken(string token)
        {
            string[] parts = token.Split('.');
            if (parts.Length != 3)
                throw new FormatException("Not a JSON web token");

            string body = parts[1].Replace('-', '+').Replace('_', '/');
            body = body.PadRight(body.Length + (4 - body.Length % 4) % 4, '=');
            using (var stream = new MemoryStream(Convert.FromBase64String(body)))
            {
                return (JWTPayload)new DataContractJsonSerializer(typeof(JWTPayload)).ReadObject(stream);
            }
        }

        public DateTime GetExpiry()
        {
            return DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime;
        }
    }
}
