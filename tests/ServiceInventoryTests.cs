extern alias service;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

[Collection("service")]
public class ServiceInventoryTests
{
    static readonly Type Locator = typeof(service::CredProAgent.LocalAdmins.LocalUser).Assembly.GetType("LogFileLocator");

    static void Key(string path, Dictionary<string, object> values)
    {
        using (var key = Registry.LocalMachine.CreateSubKey(path))
            foreach (var value in values) key.SetValue(value.Key, value.Value);
    }

    static Dictionary<string, byte[]> Collect()
    {
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        var path = (string)Locator.GetMethod("CollectInventory", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        using (var zip = ZipFile.OpenRead(path))
            return zip.Entries.ToDictionary(e => e.FullName, e => { var m = new MemoryStream(); using (var s = e.Open()) s.CopyTo(m); return m.ToArray(); });
    }

    [Fact]
    public void InventoryHoldsTheLogTheSettingsAndTheDataFilesThatExist()
    {
        foreach (var k in new[] { "1463410504", "1463410547", "1463410369" }) Registry.LocalMachine.DeleteSubKeyTree(k, false);
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "1463409459");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "1463410260"), "first data file");
        File.Delete(Path.Combine(data, "1463410297"));

        var missing = Collect();
        Assert.Equal(3, missing.Count);
        Assert.Empty(missing.Single(e => e.Key.EndsWith("1463410472")).Value);
        Assert.Contains(missing.Keys, n => n.EndsWith("1463410437"));
        Assert.Equal("first data file", Encoding.UTF8.GetString(missing.Single(e => e.Key.EndsWith("1463410260")).Value));

        Key(@"1463410504\1463410272", new Dictionary<string, object> { { "1463406994", "endpoint-7" } });
        Key(@"1463410547\sub", new Dictionary<string, object> { { "n", 5 } });
        var present = Collect();
        Assert.Equal(4, present.Count);
        Assert.All(present.Keys, n => Assert.StartsWith("endpoint-7" + "1463410631", n));
        Assert.Equal("{\"1463410272\":{\"1463406994\":\"endpoint-7\"}}", Encoding.UTF8.GetString(present.Single(e => e.Key.EndsWith("1463410472")).Value));
        Assert.Equal("{\"sub\":{\"n\":5}}", Encoding.UTF8.GetString(present.Single(e => e.Key.EndsWith("1463410343")).Value));
    }

    [Fact]
    public void SiblingKeysAndValuesAreSeparatedOnce()
    {
        Registry.LocalMachine.DeleteSubKeyTree("inventory-test", false);
        Key(@"inventory-test\a", new Dictionary<string, object> { { "x", "1" }, { "y", 2 }, { "z", new[] { "p", "q\"" } } });
        Key(@"inventory-test\b", new Dictionary<string, object> { { "w", new byte[] { 1, 2 } } });
        Key(@"inventory-test\c", new Dictionary<string, object>());
        using (var key = Registry.LocalMachine.OpenSubKey("inventory-test"))
        {
            var bytes = (byte[])Locator.GetMethod("SerializeKey", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { key });
            var tree = new JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, object>>>(Encoding.UTF8.GetString(bytes));
            Assert.Equal(new[] { "a", "b", "c" }, tree.Keys.OrderBy(k => k));
            Assert.Equal(3, tree["a"].Count);
            Assert.Equal(2, tree["a"]["y"]);
            Assert.Equal(new object[] { "p", "q\"" }, (object[])((System.Collections.ArrayList)tree["a"]["z"]).ToArray());
            Assert.Equal("AQI=", tree["b"]["w"]);
            Assert.Empty(tree["c"]);
        }
        Assert.Null(Locator.GetMethod("SerializeKey", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { null }));
    }
}
