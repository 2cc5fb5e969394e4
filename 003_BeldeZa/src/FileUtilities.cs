using System;
using System.IO;
using System.Security.Cryptography;

// File utilities.
sealed class FileUtilities
{
    // Methods.
    public static string ComputeSha256(string path)
    {
        // Return a hashed item here.
        using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace(StackGuard.GetString(500794319), string.Empty).ToLowerInvariant();
    }
    public static string ComputeMd5(string file)
    {
        // Return nothing when only FIPS algorithms are allowed.
        if (CryptoConfig.AllowOnlyFipsAlgorithms) return null;

        /// Try to return a compute for MD5.
        try { using (MD5 md5 = MD5.Create()) using (FileStream fs = File.OpenRead(file)) return BitConverter.ToString(md5.ComputeHash(fs)).Replace(StackGuard.GetString(500794319), string.Empty).ToLowerInvariant(); }

        // Nothing should go wrong or it's not supported.
        catch { } return null;
    }
    public static bool AreFileNamesEqual(string left, string right)
    {
        // Get left and right sides.
        int x = left.LastIndexOf('\\') + 1; int y = right.LastIndexOf('\\') + 1;

        // Compute remainders.
        int rx = left.Length - x; int ry = right.Length - y;

        // Check if they are not the same length.
        if (rx != ry) return false;

        // Check (ignore case is yes).
        return string.Compare(left.Substring(x), right.Substring(y), true) == 0;
    }
    public static byte[] SerializeToJson<T>(T obj)
    {
        // Create a memory stream.
        using (MemoryStream ms = new MemoryStream())
        {
            // Serialize the stream.
            new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T)).WriteObject(ms, obj);

            // Return the bytes.
            return ms.ToArray();
        }
    }
    public static T DeserializeFromJson<T>(byte[] buffer)
    {
        // Return deserialized object from memory.
        using (MemoryStream ms = new MemoryStream(buffer))
            return (T)(new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T)).ReadObject(ms));
    }
}
