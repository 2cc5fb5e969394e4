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
                if (!DigestMatches(signature.Cms)) return SignatureCheckResult.BadDigest;
                var chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = revocationChecking == RevocationChecking.Online ? X509RevocationMode.Online
                    : revocationChecking == RevocationChecking.Offline ? X509RevocationMode.Offline : X509RevocationMode.NoCheck;
                if (signature.SigningCertificate == null || !chain.Build(signature.SigningCertificate)) return SignatureCheckResult.UntrustedRoot;
            }
            return SignatureCheckResult.Valid;
        }

        // The signed content (SpcIndirectDataContent) ends in a DigestInfo: the hash algorithm, which is
        // the signer's, and the image's hash, taken over the whole file but its checksum, its
        // certificate directory entry and the certificate table itself.
        bool DigestMatches(SignedCms cms)
        {
            byte[] content = cms.ContentInfo.Content;
            int pos = 0;
            Enter(content, ref pos, 0x30);
            pos = Enter(content, ref pos, 0x30);
            Enter(content, ref pos, 0x30);
            pos = Enter(content, ref pos, 0x30);
            byte[] signed = new byte[Enter(content, ref pos, 0x04) - pos];
            Array.Copy(content, pos, signed, 0, signed.Length);

            using (var hash = System.Security.Cryptography.HashAlgorithm.Create(cms.SignerInfos[0].DigestAlgorithm.FriendlyName))
            {
                if (hash == null) return false;
                int entry = CertificateDirectoryEntry(image), checksum = BitConverter.ToInt32(image, 0x3C) + 24 + 64;
                long table = BitConverter.ToUInt32(image, entry);
                hash.TransformBlock(image, 0, checksum, null, 0);
                hash.TransformBlock(image, checksum + 4, entry - checksum - 4, null, 0);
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

        // The security entry of the PE data directories, after the optional header's fixed fields.
        static int CertificateDirectoryEntry(byte[] image)
        {
            int optional = BitConverter.ToInt32(image, 0x3C) + 24;
            return optional + (BitConverter.ToUInt16(image, optional) == 0x20B ? 112 : 96) + 4 * 8;
        }

        // WIN_CERTIFICATE entries of the PE security directory: length, revision, type, then the data.
        static IEnumerable<byte[]> ReadCertificateTable(byte[] image)
        {
            if (image.Length < 0x40 || image[0] != 'M' || image[1] != 'Z') yield break;
            int pe = BitConverter.ToInt32(image, 0x3C);
            if (pe < 0 || pe + 24 + 2 > image.Length || BitConverter.ToUInt32(image, pe) != 0x4550) yield break;
            int entry = CertificateDirectoryEntry(image);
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
