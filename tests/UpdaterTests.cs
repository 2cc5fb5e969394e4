extern alias updater;
extern alias updatesrv;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Xunit;

public class UpdaterTests : IDisposable
{
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(typeof(updater::UpdateService).Assembly.Location));
    static readonly string Signer = Path.Combine(Path.GetTempPath(), "updater-signer-" + Guid.NewGuid().ToString("N"));

    // Installers are signed by a certificate that Mono trusts while a test runs, but that is not on
    // the updater's allow-list.
    public UpdaterTests() => Trust(true);

    public void Dispose() => Trust(false);

    static void Trust(bool add)
    {
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            if (add) store.Add(new X509Certificate2(Signer + ".pem"));
            else store.Remove(new X509Certificate2(Signer + ".pem"));
        }
    }

    static UpdaterTests()
    {
        TestSupport.Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {Signer}.key -subj /CN=tests -days 1 -out {Signer}.pem");
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EvoAgentTests"))
        {
            key.SetValue("DisplayName", "EvoAgent");
            key.SetValue("DisplayVersion", "2.0.0");
        }
    }

    /// <summary>Lays out an update repository folder with one archive holding a signed installer,
    /// altered after signing where asked.</summary>
    static string Repository(string version, bool badChecksum, bool altered = false)
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "update"));
        Directory.CreateDirectory(Path.Combine(root, "EvoAgent"));
        var installer = Path.Combine(root, "setup.exe");
        TestSupport.Run("osslsigncode", $"sign -certs {Signer}.pem -key {Signer}.key -in \"{Exe}\" -out {installer}");
        if (altered)
        {
            var bytes = File.ReadAllBytes(installer);
            bytes[0x400] ^= 0xFF;
            File.WriteAllBytes(installer, bytes);
        }
        var zip = Path.Combine(root, "EvoAgent", "EvoAgent.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntryFromFile(installer, "setup.exe");
        string checksum;
        using (var sha = SHA256.Create())
            checksum = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "").ToLower();
        if (badChecksum) checksum = new string('0', 64);
        File.WriteAllText(Path.Combine(root, "update", "EvoAgent"),
            $"{{\"checksum\":\"{checksum}\",\"version\":\"{version}\",\"name\":\"EvoAgent.zip\"}}");
        return root;
    }

    static (int code, string output) RunUpdater(string repository, params string[] args)
    {
        var port = 20000 + new Random().Next(20000);
        using (new updatesrv::UpdateServer(repository ?? Path.GetTempPath(), port))
        {
            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            start.EnvironmentVariables["WelnefenRepo"] = $"http://127.0.0.1:{port}";
            using (var p = Process.Start(start))
            {
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd() + err.Result;
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }
    }

    [Fact]
    public void NewerVersionIsDownloadedVerifiedAndStopsAtCertificateAllowList()
    {
        var (code, output) = RunUpdater(Repository("3.0.0", false), "-p", "EvoAgent");
        Assert.Contains("File integrity verified", output);
        Assert.Contains("File extracted: setup.exe", output);
        Assert.Contains("Certificate used to sign file is not allowed", output);
        Assert.DoesNotContain("Running installation", output);
    }

    [Fact]
    public void InstallerAlteredAfterSigningFailsTheSignatureCheck()
    {
        var (code, output) = RunUpdater(Repository("3.0.0", false, altered: true), "-p", "EvoAgent");
        Assert.Contains("File extracted: setup.exe", output);
        Assert.Contains("Failed to check file signature", output);
        Assert.DoesNotContain("Certificate used to sign file is not allowed", output);
        Assert.DoesNotContain("Running installation", output);
    }

    [Fact]
    public void BadChecksumStopsBeforeExtraction()
    {
        var (code, output) = RunUpdater(Repository("3.0.0", true), "-p", "EvoAgent");
        Assert.True(output.Contains("Invalid file checksum"), output);
        Assert.DoesNotContain("Extracting archive", output);
    }

    [Fact]
    public void EqualVersionIsNoUpdate()
    {
        var (code, output) = RunUpdater(Repository("2.0.0", false), "-p", "EvoAgent");
        Assert.Contains("No update for product 'EvoAgent'", output);
        Assert.DoesNotContain("Starting download", output);
    }

    [Fact]
    public void UnknownProductExitsNonZero()
    {
        var (code, output) = RunUpdater(null, "-p", "Nope");
        Assert.NotEqual(0, code);
        Assert.DoesNotContain("Forcing update", output);
    }
}
