extern alias notifier;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[Collection("service")]
public class NotifierTests
{
    static readonly Assembly Notifier = typeof(notifier::AboutDialog).Assembly;

    // The native helper stand-in's record: two numbers, then three NUL-terminated strings.
    static byte[] Record(string path, string eventId, string user)
    {
        var ms = new MemoryStream();
        ms.Write(BitConverter.GetBytes(7u), 0, 4);
        ms.Write(BitConverter.GetBytes(0u), 0, 4);
        foreach (var s in new[] { path, eventId, user })
        {
            var b = Encoding.UTF8.GetBytes(s + "\0");
            ms.Write(b, 0, b.Length);
        }
        return ms.ToArray();
    }

    static string Queue(byte[] record)
    {
        var name = Guid.NewGuid().ToString("N");
        using (var key = Registry.LocalMachine.CreateSubKey("QUEUE_REGISTRY_KEY"))
            key.SetValue(name, record, RegistryValueKind.Binary);
        return name;
    }

    static bool Queued(string name)
    {
        using (var key = Registry.LocalMachine.OpenSubKey("QUEUE_REGISTRY_KEY"))
            return key?.GetValue(name) != null;
    }

    static string Text(Control form)
    {
        return string.Join("\n", form.Controls.OfType<RichTextBox>().Select(c => c.Text));
    }

    // With the hidden-string stand-in the program quotes a file as "500795664<file>500795664"; a
    // relative file with a folder then names an executable below the current directory.
    static string LaunchTarget(out string marker)
    {
        var dir = Path.Combine(Environment.CurrentDirectory, "500795664" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        marker = Path.Combine(dir, "launched");
        var script = Path.Combine(dir, "run500795664");
        File.WriteAllText(script, "#!/bin/sh\ntouch " + marker + "\n");
        TestSupport.Run("chmod", "+x " + script);
        return Path.GetFileName(dir).Substring(9) + "/run";
    }

    static bool WaitFor(string file)
    {
        for (int i = 0; i < 50 && !File.Exists(file); i++) System.Threading.Thread.Sleep(100);
        return File.Exists(file);
    }

    [Fact]
    public void BeaconDeniedShowsTheDeniedFileAndEventOnce()
    {
        var name = Queue(Record("/opt/app/denied.exe", "event-42", "ann"));
        string shown = null;
        var ended = TestSupport.RunMain<Form>(Notifier, new[] { "--beacon-denied", name }, f => { shown = Text(f); f.Close(); }, TimeSpan.FromSeconds(20));
        Assert.True(ended);
        Assert.Contains("'denied.exe' was denied", shown);
        Assert.Contains("/opt/app/denied.exe", shown);
        Assert.Contains("event-42", shown);
        Assert.False(Queued(name));
    }

    [Fact]
    public void BeaconDeniedWithoutRecordSaysTheKeyIsMissing()
    {
        string shown = null;
        var ended = TestSupport.RunMain<Form>(Notifier, new[] { "--beacon-denied", "no-such-record" }, f =>
        {
            shown = string.Join("|", f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Select(x => x.GetValue(f)).OfType<string>());
            f.Close();
        }, TimeSpan.FromSeconds(20));
        Assert.True(ended);
        Assert.Contains("Registry key not found no-such-record", shown);
    }

    [Fact]
    public void RecordThatDoesNotUnpackShowsNothing()
    {
        var name = Queue(new byte[] { 1, 2, 3 });
        bool shown = false;
        var ended = TestSupport.RunMain<Form>(Notifier, new[] { "--beacon-denied", name }, f => { shown = true; f.Close(); }, TimeSpan.FromSeconds(20));
        Assert.True(ended);
        Assert.False(shown);
        Assert.False(Queued(name));
    }

    [Fact]
    public void BeaconApprovedLaunchesTheRecordedFile()
    {
        var name = Queue(Record(LaunchTarget(out var marker), "event-7", "ann"));
        var ended = TestSupport.RunMain<Form>(Notifier, new[] { "--beacon-approved", name }, f => f.Close(), TimeSpan.FromSeconds(20));
        Assert.True(ended);
        Assert.True(WaitFor(marker));
    }

    [Fact]
    public void EndUserElevationModeLaunchesTheFileAndCloses()
    {
        var file = LaunchTarget(out var marker);
        var ended = TestSupport.RunMain<Form>(Notifier, new[] { "500797149", "ann", file }, f => { }, TimeSpan.FromSeconds(20));
        Assert.True(ended);
        Assert.True(WaitFor(marker));
    }

    [Fact]
    public void UacExpiredShowsWhenTheUnsentRequestWasMade()
    {
        var type = Notifier.GetType("BeldeZa.CredProAgent.UnsentEndUserElevation");
        var unsent = Activator.CreateInstance(type, "/opt/app/tool.exe", null, "ann", "need it", "m", "s");
        var json = new MemoryStream();
        new System.Runtime.Serialization.Json.DataContractJsonSerializer(type).WriteObject(json, unsent);
        var name = Guid.NewGuid().ToString("N");
        using (var key = Registry.LocalMachine.CreateSubKey("500795319"))
            key.SetValue(name, Encoding.UTF8.GetString(json.ToArray()));
        string shown = null;
        var ended = TestSupport.RunMain<Form>(Notifier, new[] { "500797133", name }, f => { shown = Text(f); f.Close(); }, TimeSpan.FromSeconds(20));
        Assert.True(ended);
        Assert.Contains("/opt/app/tool.exe", shown);
        Assert.Contains(DateTime.Now.ToShortDateString(), shown);
    }

    [Fact]
    public void InstallerPayloadCarriesItsPropertiesAndALocalAccountKind()
    {
        var msi = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".msi");
        const string insert = " -q \"INSERT INTO `Property` (`Property`, `Value`) VALUES ";
        TestSupport.Run("msibuild", msi + " -q \"CREATE TABLE `Property` (`Property` CHAR(72) NOT NULL, `Value` LONGCHAR NOT NULL PRIMARY KEY `Property`)\""
            + insert + "('ProductName', 'Tool')\"" + insert + "('ProductVersion', '1.2.3')\"" + insert + "('Manufacturer', 'Acme')\"");
        var type = Notifier.GetType("BeldeZa.Beacon.ElevatePayload");
        var payload = type.GetMethod("CreateFromFile").Invoke(null, new object[] { msi, "/qn", "need it", Environment.MachineName + "\\ann", null, null });
        var json = new MemoryStream();
        new System.Runtime.Serialization.Json.DataContractJsonSerializer(type).WriteObject(json, payload);
        var text = Encoding.UTF8.GetString(json.ToArray());
        Assert.Contains("\"action\":\"install\"", text);
        Assert.Contains("\"product_name\":\"Tool\"", text);
        Assert.Contains("\"publisher\":\"Acme\"", text);
        Assert.Contains("\"version\":\"1.2.3\"", text);
        Assert.Contains("\"kind\":\"local\"", text);
    }

    [Fact]
    public void UnknownArgumentClosesItselfAfterFiveSeconds()
    {
        string shown = null;
        var started = DateTime.UtcNow;
        var ended = TestSupport.RunMain<Form>(Notifier, new[] { "--what" }, f => shown = Text(f), TimeSpan.FromSeconds(20));
        Assert.True(ended);
        Assert.Equal("500796765", shown);
        Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 4, 15);
    }

    [Fact]
    public void FlattenedAggregateListsEachFailureAndCauseButNotItself()
    {
        var format = Notifier.GetType("FlattenedException").GetMethod("FormatMessage");
        var inner = new AggregateException("outer", new InvalidOperationException("a", new ArgumentException("b")), new FormatException("c"));
        var text = (string)format.Invoke(null, new object[] { "failed", inner });
        Assert.Equal("failed\nInvalidOperationException500797328a\nArgumentException500797328b\nFormatException500797328c", text);
    }
}
