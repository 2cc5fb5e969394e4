/*
 * Checks a remote server for a newer build of one of two products and, when one exists, downloads,
 * verifies and silently installs it. UpdateProduct picks the product's info endpoint and
 * PerformUpdate runs a fixed sequence: fetch JSON update info, read the installed version from the
 * registry's Uninstall keys, compare, download the zip to a temp file, check its SHA-256 against
 * the info, extract an installer, require a valid Authenticode signature whose thumbprint is
 * allow-listed, then run it and wait. Each checked or try-wrapped step logs through Serilog and
 * the optional Reporter, then stops the run. The mutable static BaseUrl is shared by all steps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using AuthenticodeExaminer;
using EvoUpdater;
using Microsoft.Win32;
using Serilog;

public static class UpdateService
{
    /// <summary>
    /// Optional; while null, messages go only to Serilog.
    /// </summary>
    public static NotificationContext Reporter = null;

    // Fingerprint of the certificate used to sign binairies
    private readonly static string[] AllowedCertThumbprints =

        new[] { "7e2ef8ecd83c7f446f523d241610276799360d94" };

    /// <summary>
    /// Static and mutable: UpdateProduct reassigns it on every call, and PerformUpdate builds the
    /// zip URL from it rather than from its url parameter.
    /// </summary>
    private static string BaseUrl = "https://updatesrv.example/workflowrepo";

    public static void UpdateProduct(EvoProductType product)
    {
        Reporter?.Log($"Forcing update for {product}");

        // Will be overwritten by the environment variable `WelnefenRepo`, if defined
        BaseUrl = Environment.GetEnvironmentVariable("WelnefenRepo") ?? BaseUrl;

        switch (product)
        {
            // Each product has its own info endpoint under "/update/", named after the enum value
            // and not after the subfolder that holds its files.
            case EvoProductType.EvoAgent: PerformUpdate(BaseUrl + "/update/EvoAgent", EvoProductType.EvoAgent); break;
            case EvoProductType.EvoLdap: PerformUpdate(BaseUrl + "/update/EvoLdap", EvoProductType.EvoLdap); break;
            default:
                throw new ArgumentException("Product not defined");
        }
    }

    /// <summary>
    /// Gives the server folder used in the zip URL; PerformUpdate passes the same strings to
    /// FindInstalledVersion inline rather than through this method.
    /// </summary>
    public static string GetProductSubfolder(EvoProductType product)
    {
        switch (product)
        {
            case EvoProductType.EvoAgent: return "EvoAgent";
            case EvoProductType.EvoLdap: return "Idm.Connector.LDAP";
            default:
                throw new ArgumentException("Product not defined");
        }
    }

    /// <summary>
    /// Serilog receives the exception as well, while Reporter is given only the message text.
    /// </summary>
    private static void LogError(string message, Exception ex = null)
    {
        if (ex != null)
            Log.Error(ex, message);
        else
            Log.Error(message);

        Reporter?.LogError(message);
    }

    private static void LogInfo(string message)
    {
        Log.Information(message);
        Reporter?.Log(message);
    }

    /// <summary>
    /// Written at Serilog's Verbose level, but Reporter shows these messages the same way it shows
    /// info messages.
    /// </summary>
    private static void LogDebug(string message)
    {
        Log.Verbose(message);
        Reporter?.Log(message);
    }

    private static void PerformUpdate(string url, EvoProductType product)
    {
        LogDebug("Checking for updates");

        UpdateInfo updateInfo = null;
        try
        {
            // GetAwaiter().GetResult() blocks until the request completes and rethrows the
            // original exception, not an AggregateException.
            updateInfo = GetUpdateInfo(url).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            LogError("Failed to get update information", ex);
            return;
        }

        // If we cannot detect our version -> early out
        var currentVersion = FindInstalledVersion(product == EvoProductType.EvoAgent ? "EvoAgent" : "Idm.Connector.LDAP");

        // Null means no Uninstall entry has a DisplayName containing the product string.
        if (currentVersion == null)
        {
            LogError($"Failed to find version information for product '{product}' on machine '{Environment.MachineName}'");
            return;
        }

        // This version string is parsed outside any try block, so a value Version cannot parse
        // throws to the caller of UpdateProduct.
        var newVersion = new Version(updateInfo.version);
        // An equal version also stops the run; for example, installed 2.1.0 against a server's
        // 2.0.5 or 2.1.0 installs nothing.
        if (currentVersion >= newVersion)
        {
            LogInfo($"No update for product '{product}'. current version : {currentVersion}");
            return;
        }

        // GetTempFileName creates an empty file, which the download then overwrites.
        var zipFile = Path.GetTempFileName();
        // A fixed folder per product under the temp path, reused by later runs.
        var extractedDirPath = Path.Combine(Path.GetTempPath(), product.ToString());
        var zipUrl = BaseUrl + "/" + GetProductSubfolder(product) + "/" + updateInfo.name;

        // Download update
        LogDebug("Starting download");
        try
        {
            DownloadFileAsync(zipUrl, zipFile).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            LogError($"Failed to download update file : {ex.Message}", ex);
            return;
        }

        LogDebug("Download completed");


        // Verify checksum
        LogDebug("Checking file integrity");
        // The hash covers the whole downloaded zip, before anything is extracted.
        if (!VerifyChecksum(zipFile, updateInfo.checksum))
        {
            LogError("Invalid file checksum! Update file might be corrupted or altered", null);
            return;
        }

        LogDebug("File integrity verified");

        // Extract executable from archive
        LogDebug("Extracting archive");

        // This call is outside any try block, so an archive without an installer raises
        // FileNotFoundException to the caller.
        var installer = ExtractEntry(zipFile, extractedDirPath);

        LogDebug("File extracted: " + Path.GetFileName(installer));

        // Verify signature
        LogDebug("Checking file signature");
        string certificate = null;
        try
        {
            // The null check turns a missing thumbprint into an exception handled by the same
            // catch.
            certificate = LoadCertificate(installer) ?? throw new SecurityException("File is not signed");
        }
        catch (Exception ex)
        {
            LogError("Failed to check file signature", ex);
            return;
        }

        // Check signature
        if (!AllowedCertThumbprints.Contains(certificate))
        {
            // Thumbprints come back lowercased from LoadCertificate, which matters because
            // Contains compares the strings case-sensitively.
            LogError("Certificate used to sign file is not allowed", null);
            return;
        }

        // Run executable
        LogDebug("Running installation");
        try
        {
            LogDebug("Preparing installer arguments");
            string arguments = null;
            // Verbose MSI logging is added only when the variable is exactly "1"; the log goes to
            // an EvoUpdater folder under CommonApplicationData.
            if (Environment.GetEnvironmentVariable(@"EvoLdapMSIInstaller") == "1")
            {
                var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvoUpdater", $"{product}Install.log");
                arguments = "/l*v " + logPath;
            }

            // Run blocks until the installer exits and throws for exit codes it does not accept.
            Run(installer, arguments);
        }
        catch (Exception ex)
        {
            LogError("Failed to run update executable", ex);
            return;
        }

        LogInfo($"Update of {newVersion} installed");
    }

    public static Version FindInstalledVersion(string productName)
    {
        string versionName = null;
        // A 32-bit process on 64-bit Windows reads the redirected WOW6432Node view of this key.
        using (var localMachine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
        {
            foreach (var subkeyName in localMachine.GetSubKeyNames())
            {
                using (var subkey = localMachine.OpenSubKey(subkeyName))
                {
                    var displayName = subkey.GetValue("DisplayName") as string;
                    var displayVersion = subkey.GetValue("DisplayVersion") as string;

                    // The first subkey whose DisplayName contains the name wins; Contains is a
                    // case-sensitive substring test.
                    if (displayName != null && displayName.Contains(productName))
                    {
                        versionName = displayVersion;
                        break;
                    }
                }
            }
        }

        // A missing DisplayVersion on the matched entry also gives null here.
        if (versionName == null)
            return null;

        // Version needs two to four numeric parts, so a value such as "1.2.3-beta" throws.
        return new Version(versionName);
    }

    private static async Task DownloadFileAsync(string url, string destinationFile)
    {
        // ResponseHeadersRead returns once headers arrive, so the body streams to the file instead
        // of being buffered in memory first.
        using (var client = new HttpClient())
        using (var result = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            result.EnsureSuccessStatusCode();

            using (var input = new FileStream(destinationFile, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await result.Content.CopyToAsync(input);
            }
        }

    }

    private static string LoadCertificate(string executablePath)
    {
        // The signer is compared only once the signature matches the file and chains to a trusted root.
        if (new FileInspector(executablePath).Validate(RevocationChecking.Offline) != SignatureCheckResult.Valid)
            throw new SecurityException("File signature is not valid");
        // Builds the certificate from the file's embedded signer; its SHA-1 thumbprint is
        // uppercase hex, lowercased for comparison with the allow list.
        using (var certificate = new X509Certificate2(executablePath))
            return certificate.Thumbprint.ToLower();
    }

    private static async Task<UpdateInfo> GetUpdateInfo(string url)
    {
        using (var client = new HttpClient())
        using (var response = await client.GetAsync(url))
        {
            response.EnsureSuccessStatusCode();
            var payload = await response.Content.ReadAsStreamAsync();
            // All three members are marked IsRequired, so a payload missing any of them makes
            // ReadObject throw.
            var serializer = new DataContractJsonSerializer(typeof(UpdateInfo));
            return (UpdateInfo)serializer.ReadObject(payload);
        }
    }

    private static bool VerifyChecksum(string filePath, string expectedChecksum)
    {
        using (var sha = SHA256.Create())
        using (var input = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // The hash is rendered as uppercase hex with dashes, for example {0xAB, 0x01} gives
            // "AB-01" and then "ab01", and is compared ignoring case, so the expected checksum may
            // use either case.
            return BitConverter.ToString(sha.ComputeHash(input))
                .Replace("-", string.Empty).ToLower().Equals(expectedChecksum, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    private static string ExtractEntry(string zipPath, string destinationDir)
    {
        var destination = new DirectoryInfo(destinationDir);
        if (!destination.Exists)
            destination.Create();

        using (var archive = ZipFile.OpenRead(zipPath))
        {
            var validExtensions = new[] { ".exe", ".msi" };
            // The first entry in archive order with a ".exe" or ".msi" extension is taken; the
            // extension test is case-sensitive.
            var entry = archive.Entries.FirstOrDefault(e => validExtensions.Contains(Path.GetExtension(e.Name)))
                ?? throw new FileNotFoundException("Update archive does not contain any installer executable (.exe or .msi)");

            // entry.Name drops folder parts, so an installer nested inside the archive is written
            // directly into destinationDir.
            var extractedFile = Path.Combine(destinationDir, entry.Name);
            entry.ExtractToFile(extractedFile, true);

            return extractedFile;
        }
    }

    private static void Run(string executablePath, string arguments)
    {
        var start = new ProcessStartInfo();
        // An .msi is run through msiexec with /i and /qn, with any extra arguments appended; an
        // .exe receives the arguments as given, possibly null.
        start.FileName = executablePath.EndsWith(".msi") ? "msiexec" : executablePath;
        start.Arguments = executablePath.EndsWith(".msi") ? $"/i \"{executablePath}\" /qn {arguments}" : arguments;
        // CreateNoWindow only takes effect when UseShellExecute is false.
        start.UseShellExecute = false;
        start.CreateNoWindow = true;

        using (var process = Process.Start(start))
        {
            process.WaitForExit();
            // msiexec also reports success with a restart pending (3010) or started (1641).
            if (!new[] { 0, 1641, 3010 }.Contains(process.ExitCode))
                throw new InvalidOperationException($"Installer exited with code {process.ExitCode}");
        }
    }

    /// <summary>
    /// Without explicit names, the DataMember names are the property names, so the lowercase
    /// properties match the JSON keys.
    /// </summary>
    [DataContract]
    private sealed class UpdateInfo
    {
        [DataMember(IsRequired = true)]
        public string checksum { get; set; }

        [DataMember(IsRequired = true)]
        public string version { get; set; }

        [DataMember(IsRequired = true)]
        public string name { get; set; }
    }
}
