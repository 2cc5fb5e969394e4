using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

internal sealed class CryptoHelpers
{
    public CryptoHelpers()
    {
    }

    /// <summary>
    /// Returns the file's lower-case hex digest. I/O errors reach the caller, unlike ComputeMd5.
    /// </summary>
    public static string ComputeSha256(string filePath)
    {
        using(SHA256 hashProvider = SHA256.Create())
        {
            using(FileStream stream = File.OpenRead(filePath))
            {
                return BitConverter.ToString(hashProvider.ComputeHash(stream)).Replace(StringTable.Get(849655415), string.Empty).ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Returns null under the FIPS-only policy, where MD5 is not allowed, and on any open, read or
    /// hash failure.
    /// </summary>
    public static string ComputeMd5(string filePath)
    {
        if(CryptoConfig.AllowOnlyFipsAlgorithms)
            return null;

        try
        {
            using(MD5 hashProvider = MD5.Create())
            {
                using(FileStream stream = File.OpenRead(filePath))
                {
                    return BitConverter.ToString(hashProvider.ComputeHash(stream)).Replace(StringTable.Get(849655415), string.Empty).ToLowerInvariant();
                }
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Compares only the text after the last backslash, case-insensitively; a string with no
    /// backslash is compared whole. Example: "C:\a\Foo.exe" and "foo.EXE" match.
    /// </summary>
    public static bool IsSameFileName(string first, string second)
    {
        int firstStart = first.LastIndexOf('\\') + 1;
        int secondStart = second.LastIndexOf('\\') + 1;
        int firstLength = first.Length - firstStart;
        int secondLength = second.Length - secondStart;
        if(firstLength != secondLength)
            return false;

        return string.Compare(first.Substring(firstStart), second.Substring(secondStart), true) == 0;
    }

    /// <summary>
    /// T must be serializable by DataContractJsonSerializer; the output is UTF-8 JSON bytes.
    /// </summary>
    public static byte[] SerializeToJson<T>(T value)
    {
        using(MemoryStream stream = new MemoryStream())
        {
            new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
            return stream.ToArray();
        }
    }

    public static T DeserializeFromJson<T>(byte[] data)
    {
        using(MemoryStream stream = new MemoryStream(data))
        {
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }
}
