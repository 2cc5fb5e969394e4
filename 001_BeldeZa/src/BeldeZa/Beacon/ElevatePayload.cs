/*
 * Builds an elevation request body from a file on disk. CreateFromFile checks that the file exists
 * and chooses "install" for .msi files, otherwise "run". It computes any hash the caller did not
 * supply, reads version-resource fields, validates Authenticode signatures offline and records
 * each signing certificate. It then splits a DOMAIN\name user string into domain and principal
 * name and resolves the account kind. For Azure AD users, it tries to replace the principal name
 * with the looked-up email.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using AuthenticodeExaminer;
using BeldeZa;

namespace BeldeZa.Beacon
{
    [DataContract]
    public sealed class ElevatePayload
    {
        [DataMember]
        public string request_reason;

        [DataMember]
        public string action;

        [DataMember]
        public string user_id;

        [DataMember]
        public UserDetails user_details;

        [DataMember]
        public ElevateExecutable executable;

        [DataMember]
        public string source_id;

        [DataMember]
        public string machine_id;

        /// <summary>
        /// The action string is the enum name via ToString, so it is either "install" or "run".
        /// </summary>
        public enum LaunchMode
        {
            install = 0,
            run = 1
        }
        /// <summary>
        /// Checked in order, case-insensitively: "azuread" first, then a match against the user's
        /// domain reported by GetWorkgroupAndDomain gives "activedirectory", and anything else is
        /// "localuser". For example, domain "CORP" with a reported "corp" yields "activedirectory",
        /// and an empty domain yields "localuser" unless the reported domain is also empty.
        /// </summary>
        public static string ResolveAccountKind(string domain, string user)
        {
            if (string.Compare(domain, "azuread", true) == 0)
                return "azuread";

            string companyDomain, userDN;
            CredProNative.GetWorkgroupAndDomain(out companyDomain, out userDN);

            if (userDN != null && string.Compare(userDN, domain, true) == 0)
                return "activedirectory";

            return "localuser";
        }

        /// <summary>
        /// md5 and sha256 may be null or empty, in which case they are computed from the file. A
        /// missing file throws ArgumentException before any other work is done.
        /// </summary>
        public static ElevatePayload CreateFromFile(
            string filePath,
            string args,
            string justification,
            string user,
            string md5,
            string sha256)
        {
            FileInfo fileInfo = new FileInfo(filePath);

            if (!fileInfo.Exists)
                throw new ArgumentException("Specified file does not exist: " + filePath);

            var action = LaunchMode.run;
            // The extension is lowered first, so ".MSI" is also treated as an install.
            if (fileInfo.Extension.ToLower() == ".msi")
            {
                action = LaunchMode.install;
            }

            if (string.IsNullOrEmpty(md5))
            {
                md5 = FileUtilities.ComputeMd5(fileInfo.FullName);
            }

            if (string.IsNullOrEmpty(sha256))
            {
                sha256 = FileUtilities.ComputeSha256(fileInfo.FullName);
            }

            // The ?. accesses below leave the version-resource fields null when no report is
            // returned.
            FileReport info = FileTypeChecker.BuildFileReport(fileInfo.FullName);
            FileInspector inspector = new FileInspector(fileInfo.FullName);
            // Offline revocation checking validates signatures without online revocation lookups.
            // The result's ToString becomes the signature field.
            SignatureCheckResult signatureResult = inspector.Validate(RevocationChecking.Offline);
            List<CertEntry> entries = new List<CertEntry>();

            foreach (AuthenticodeSignature authSignature in inspector.GetSignatures())
            {
                // GetNameInfo with true reads the issuer's simple name; with false it reads the
                // subject's simple name, stored here as publisher.
                CertEntry xCert = new CertEntry()
                {
                    issuer = authSignature.SigningCertificate.GetNameInfo(X509NameType.SimpleName, true),
                    publisher = authSignature.SigningCertificate.GetNameInfo(X509NameType.SimpleName, false),
                    thumbprint = authSignature.SigningCertificate.Thumbprint
                };

                entries.Add(xCert);
            }

            //Azure AD username handling
            var userData = user.Split('\\');
            // Only a single backslash splits the name: "DOMAIN\name" gives domain "DOMAIN" and
            // principal "name". A string with no backslash, or with more than one, keeps an empty
            // domain and uses the whole string as the principal.
            string userDomain = string.Empty;
            string userPrincipalName = user;
            if(userData.Length == 2)
            {
               userDomain = userData[0];
               userPrincipalName = userData[1];
            }

            // user_id keeps the original, unsplit user string.
            ElevatePayload ep = new ElevatePayload()
            {
                request_reason = justification,
                action = action.ToString(),
                user_id = user,
                user_details = new UserDetails()
                {
                    domain = userDomain,
                    machine = Environment.MachineName,
                    user_principal_name = userPrincipalName,
                    kind = ResolveAccountKind(userDomain, userPrincipalName)
                },
                executable = new ElevateExecutable()
                {
                    filepath = filePath,
                    arguments = args,
                    size = fileInfo.Length,
                    hashes = new List<ElevatedHashInfo>()
                        {
                            new ElevatedHashInfo()
                            {
                                // These kind strings are the ones ElevateExecutable.OnDeserialized
                                // recognizes.
                                kind = "md5",
                                value = md5
                            },
                            new ElevatedHashInfo()
                            {
                                kind = "sha256",
                                value = sha256
                            }
                        },
                    signature = signatureResult.ToString(),
                    version = info?.ProductVersion,
                    publisher = info?.Publisher,
                    // Do not send the cert_entries if there are no certificates found
                    cert_entries = entries.Count == 0 ? null : entries,
                    filename = System.IO.Path.GetFileName(filePath),
                    file_version = info?.FileVersion,
                    copyright = info?.Copyright,
                    internal_name = info?.InternalName,
                    description = info?.Description,
                    product_name = info?.ProductName,
                }
            };
            //Fix upn if azuread
            string azureUsername;
            // The lookup takes the full DOMAIN\name string, and a zero return is treated as
            // success. On any other return, the split principal name stays.
            if (string.Compare(userDomain, "azuread", true) == 0 && CredProNative.LookupAzureEmail(user, out azureUsername) == 0)
            {
                ep.user_details.user_principal_name = azureUsername;
            }
            return ep;
        }
    }
}
