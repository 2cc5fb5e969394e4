extern alias updater;
extern alias updatesrv;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Win32;
using Xunit;

public class UpdaterTests
{
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(typeof(updater::UpdateService).Assembly.Location));

    static UpdaterTests()
    {
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EvoAgentTests"))
        {
            key.SetValue("DisplayName", "EvoAgent");
            key.SetValue("DisplayVersion", "2.0.0");
        }
    }

    /// <summary>Lays out an update repository folder with one archive holding a signed-looking installer.</summary>
    static string Repository(string version, bool badChecksum)
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "update"));
        Directory.CreateDirectory(Path.Combine(root, "EvoAgent"));
        var cert = Path.Combine(root, "setup.exe");
        TestSupport.Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {root}/key.pem -subj /CN=tests -days 1 -outform DER -out {cert}");
        var zip = Path.Combine(root, "EvoAgent", "EvoAgent.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntryFromFile(cert, "setup.exe");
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
