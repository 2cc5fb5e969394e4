// Stand-in for the AuthenticodeExaminer package (not served by the NuGet registry here); only the
// members the programs call. It reads the signature table of a PE file (its certificate directory)
// and checks each PKCS#7 signature and its signer certificate with .NET's SignedCms. The file's own
// digest is not recomputed against the signed one.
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

        public FileInspector(string filePath)
        {
            foreach (byte[] blob in ReadCertificateTable(File.ReadAllBytes(filePath)))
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
                var chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = revocationChecking == RevocationChecking.Online ? X509RevocationMode.Online
                    : revocationChecking == RevocationChecking.Offline ? X509RevocationMode.Offline : X509RevocationMode.NoCheck;
                if (signature.SigningCertificate == null || !chain.Build(signature.SigningCertificate)) return SignatureCheckResult.UntrustedRoot;
            }
            return SignatureCheckResult.Valid;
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
