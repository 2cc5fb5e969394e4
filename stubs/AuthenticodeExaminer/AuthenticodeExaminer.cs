// Stand-in for the AuthenticodeExaminer package (not served by the NuGet registry here); only the
// members the programs call. It reads the signature table of a PE file (its certificate directory),
// checks each PKCS#7 signature and its signer certificate with .NET's SignedCms, and recomputes the
// file's digest against the signed one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace AuthenticodeExaminer
{
    public enum RevocationChecking { None, Offline, Online }

    public enum SignatureCheckResult { Valid, NoSignature, BadDigest, UntrustedRoot }

    public sealed class AuthenticodeSignature
    {
        internal AuthenticodeSignature(SignedCms cms)
        {
            Cms = cms;
            SigningCertificate = cms.SignerInfos.Count > 0 ? cms.SignerInfos[0].Certificate : null;
        }

        internal SignedCms Cms { get; }

        public X509Certificate2 SigningCertificate { get; }
    }

    public sealed class FileInspector
    {
        readonly List<AuthenticodeSignature> signatures = new List<AuthenticodeSignature>();
        readonly byte[] image;

        public FileInspector(string filePath)
        {
            image = File.ReadAllBytes(filePath);
            foreach (byte[] blob in ReadCertificateTable(image))
            {
                var cms = new SignedCms();
                try { cms.Decode(blob); } catch { continue; }
                signatures.Add(new AuthenticodeSignature(cms));
            }
        }

        public IEnumerable<AuthenticodeSignature> GetSignatures()
        {
            return signatures;
        }

        public SignatureCheckResult Validate(RevocationChecking revocationChecking)
        {
            if (signatures.Count == 0) return SignatureCheckResult.NoSignature;
            foreach (var signature in signatures)
            {
                try { signature.Cms.CheckSignature(true); } catch { return SignatureCheckResult.BadDigest; }
                if (!DigestMatches(signature.Cms.ContentInfo.Content)) return SignatureCheckResult.BadDigest;
                var chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = revocationChecking == RevocationChecking.Online ? X509RevocationMode.Online
                    : revocationChecking == RevocationChecking.Offline ? X509RevocationMode.Offline : X509RevocationMode.NoCheck;
                if (signature.SigningCertificate == null || !chain.Build(signature.SigningCertificate)) return SignatureCheckResult.UntrustedRoot;
            }
            return SignatureCheckResult.Valid;
        }

        // The signed content (SpcIndirectDataContent) ends in a DigestInfo: the hash algorithm and the
        // image's hash, taken over the whole file but its checksum, its certificate directory entry
        // and the certificate table itself.
        bool DigestMatches(byte[] content)
        {
            int pos = 0;
            Enter(content, ref pos, 0x30);
            pos = Enter(content, ref pos, 0x30);
            Enter(content, ref pos, 0x30);
            int algorithmEnd = Enter(content, ref pos, 0x30);
            byte[] oid = new byte[Enter(content, ref pos, 0x06) - pos];
            Array.Copy(content, pos, oid, 0, oid.Length);
            pos = algorithmEnd;
            byte[] signed = new byte[Enter(content, ref pos, 0x04) - pos];
            Array.Copy(content, pos, signed, 0, signed.Length);

            string name = new System.Security.Cryptography.Oid(DecodeOid(oid)).FriendlyName;
            using (var hash = System.Security.Cryptography.HashAlgorithm.Create(name))
            {
                if (hash == null) return false;
                int pe = BitConverter.ToInt32(image, 0x3C), optional = pe + 24;
                int entry = optional + (BitConverter.ToUInt16(image, optional) == 0x20B ? 112 : 96) + 4 * 8;
                long table = BitConverter.ToUInt32(image, entry);
                hash.TransformBlock(image, 0, optional + 64, null, 0);
                hash.TransformBlock(image, optional + 68, entry - optional - 68, null, 0);
                hash.TransformFinalBlock(image, entry + 8, (int)(table > 0 ? table : image.Length) - entry - 8);
                return System.Linq.Enumerable.SequenceEqual(hash.Hash, signed);
            }
        }

        // Reads a DER header of the tag given: pos is left at the value, and the value's end returned.
        static int Enter(byte[] der, ref int pos, byte tag)
        {
            if (der[pos++] != tag) throw new FormatException("Unexpected DER tag");
            int length = der[pos++];
            if (length >= 0x80)
            {
                int count = length & 0x7F;
                length = 0;
                while (count-- > 0) length = (length << 8) | der[pos++];
            }
            return pos + length;
        }

        static string DecodeOid(byte[] oid)
        {
            var text = new System.Text.StringBuilder((oid[0] / 40) + "." + (oid[0] % 40));
            long value = 0;
            for (int i = 1; i < oid.Length; i++)
            {
                value = (value << 7) | (oid[i] & 0x7FL);
                if ((oid[i] & 0x80) == 0) { text.Append('.').Append(value); value = 0; }
            }
            return text.ToString();
        }

        // WIN_CERTIFICATE entries of the PE security directory: length, revision, type, then the data.
        static IEnumerable<byte[]> ReadCertificateTable(byte[] image)
        {
            if (image.Length < 0x40 || image[0] != 'M' || image[1] != 'Z') yield break;
            int pe = BitConverter.ToInt32(image, 0x3C);
            if (pe < 0 || pe + 24 + 2 > image.Length || BitConverter.ToUInt32(image, pe) != 0x4550) yield break;
            int optional = pe + 24;
            int directories = optional + (BitConverter.ToUInt16(image, optional) == 0x20B ? 112 : 96);
            int entry = directories + 4 * 8;
            if (entry + 8 > image.Length) yield break;
            long offset = BitConverter.ToUInt32(image, entry), size = BitConverter.ToUInt32(image, entry + 4);
            long end = Math.Min(offset + size, image.Length);
            while (offset > 0 && offset + 8 <= end)
            {
                int length = BitConverter.ToInt32(image, (int)offset);
                if (length < 8 || offset + length > end) yield break;
                if (BitConverter.ToUInt16(image, (int)offset + 6) == 2)
                {
                    byte[] blob = new byte[length - 8];
                    Array.Copy(image, offset + 8, blob, 0, blob.Length);
                    yield return blob;
                }
                offset += (length + 7) & ~7;
            }
        }
    }
}
