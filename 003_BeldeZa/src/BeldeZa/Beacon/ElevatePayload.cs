using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Security.Cryptography;
using System.IO;
using System.Security.Cryptography.X509Certificates;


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
        /// Member names are sent verbatim as the action string, so renaming install or run changes
        /// the JSON.
        /// </summary>
        public enum PayloadAction
        {
            install,
            run
        };
        
        
        

        /// <summary>
        /// Classifies by domain alone. AzureAD is matched case-insensitively first; a match with
        /// the machine's joined domain then yields ad; anything else, including an empty domain or
        /// no joined domain, yields local.
        /// </summary>
        public static string GetUserKind(string domain, string username)
        {
            if(String.Compare(domain, "AzureAD", true) == 0)
            {
                return "AzureAD";
            }            
            CredProNative.GetWorkgroupAndDomain(out string workgroup, out string joinedDomain);
            if (joinedDomain != null && String.Compare(joinedDomain, domain, true) == 0)
            {
                return "ad";
            }
            return "local";
        }


        
        /// <summary>
        /// Creates a complete infromation set about a requested executable to install/run
        /// and the user that is running it.
        /// </summary>
        /// <param name="file">The file to inspect.</param>
        /// <param name="arguments">Any arguments that were part of execution (if MSI, this param is expected).</param>
        /// <param name="requestReason">The string the user provided for why they are running the file.</param>
        /// <param name="username">A fully qualified username, include the domain.</param>
        /// <param name="md5value">The value of the md5.</param>
        /// <param name="sha256value">The value of the sha256.</param>
        /// <returns>an ElevatePayload object containing all necessary information to create the json request using the standard library.</returns>
        public static ElevatePayload CreateFromFile(string file, string arguments, string requestReason, string username, string md5value, string sha256value)
        {
            FileInfo executable = new FileInfo(file);
            if (!executable.Exists)
            {
                throw new ArgumentException("File does not exist on disk " + file);
            }

            // The choice rests on the extension alone; for example, Setup.MSI lowercases to .msi
            // and becomes install.
            PayloadAction type = PayloadAction.run;
            if (executable.Extension.ToLower() == ".msi")
            {
                type = PayloadAction.install;
            }
                        
            // Callers may pass precomputed hashes; a null or empty value makes the method hash the
            // file on disk instead.
            if (String.IsNullOrEmpty(md5value))
            {
                md5value = FileUtilities.ComputeMd5(executable.FullName);
            }
            if (String.IsNullOrEmpty(sha256value))
            {
                sha256value = FileUtilities.ComputeSha256(executable.FullName);
            }
            
            // Null when the extension is neither .exe nor .msi or reading fails, hence the
            // null-conditional reads below; for installers, only version, company and product name
            // come through.
            ElevationRequest metadata = FileMetadataReader.ReadFileMetadata(executable.FullName);


            AuthenticodeExaminer.FileInspector fileResults = new AuthenticodeExaminer.FileInspector(executable.FullName);
            // Revocation is checked offline, and the name of the resulting enum value is stored as
            // the signature string.
            AuthenticodeExaminer.SignatureCheckResult validationResult = fileResults.Validate(AuthenticodeExaminer.RevocationChecking.Offline);

            List<CertEntry> catalogue = new List<CertEntry>();

            // Adds one entry per signature; GetNameInfo with true reads the issuer's simple name,
            // and with false the subject's.
            foreach (AuthenticodeExaminer.AuthenticodeSignature sig in fileResults.GetSignatures())
            {
                CertEntry entry = new CertEntry()
                {
                    issuer = sig.SigningCertificate.GetNameInfo(X509NameType.SimpleName, true),
                    publisher = sig.SigningCertificate.GetNameInfo(X509NameType.SimpleName, false),
                    thumbprint = sig.SigningCertificate.Thumbprint
                };

                catalogue.Add(entry);
            }

            string[] parse = username.Split('\\');
            string domain = String.Empty;
            string accountName = username;
            if(parse.Length == 2)  // Microsoft Domain qualified name
            {
                domain = parse[0];
                accountName = parse[1];
            }
            string kind = GetUserKind(domain, accountName);

            // user_id keeps the full qualified name while user_principal_name starts as the bare
            // account; an empty signer list becomes null, so cert_entries is left out of the JSON.
            ElevatePayload ep = new ElevatePayload()
            {
                request_reason = requestReason,
                action = Enum.GetName(typeof(PayloadAction), type),
                user_id = username,
                user_details = new UserDetails()
                {
                    domain = domain,
                    machine = Environment.MachineName,
                    user_principal_name = accountName,
                    kind = kind
                },
                executable = new ElevateExecutable()
                {
                    filepath = file,
                    arguments = arguments,
                    size = executable.Length,
                    hashes = new List<ElevatedHashInfo>()
                    {
                        new ElevatedHashInfo(){kind = "md5", value = md5value},
                        new ElevatedHashInfo(){kind = "sha256", value = sha256value}
                    },
                    signature = validationResult.ToString(),
                    version = metadata?.ProductVersion,
                    publisher = metadata?.Company,
                    cert_entries = catalogue.Count != 0 ? catalogue : null,
                    filename = Path.GetFileName(file),
                    file_version = metadata?.FileVersion,
                    copyright = metadata?.Copyright,
                    internal_name = metadata?.InternalName,
                    description = metadata?.Description,
                    product_name = metadata?.ProductName,
                }
            };


            // For AzureAD accounts, look up their userPrincipalName

            if (String.Compare(domain, "AzureAD", true) == 0 && CredProNative.LookupAzureEmail(username, out string validatedUPN) == 0)
            {
                // A zero return from LookupAzureEmail counts as success; on any other return the
                // bare account name stays.
                ep.user_details.user_principal_name = validatedUPN;
            }                
            
            return ep;
        }

    }
}
