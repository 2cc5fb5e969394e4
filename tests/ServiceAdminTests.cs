extern alias service;
extern alias cloud;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using AgentEndpoint = service::AgentEndpoint;
using LocalAdminSync = service::LocalAdminSync;
using LocalUser = service::CredProAgent.LocalAdmins.LocalUser;

[Collection("service")]
public class ServiceAdminTests : IDisposable
{
    static readonly string CacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "849649880", "849649866");

    public void Dispose() => ServiceSupport.CloseAgents();

    static void Sh(string command) => TestSupport.Run("/bin/sh", "-c \"" + command + "\"");

    /// <summary>Makes the admin group hold exactly the given users (created when missing).</summary>
    static void Admins(params string[] users)
    {
        Sh("groupadd -f " + ServiceSupport.AdminGroup + " && for u in $(getent group " + ServiceSupport.AdminGroup + " | cut -d: -f4 | tr , ' '); do gpasswd -d $u " + ServiceSupport.AdminGroup + "; done >/dev/null 2>&1");
        foreach (var user in users)
            Sh("id " + user + " >/dev/null 2>&1 || useradd -M " + user + "; usermod -aG " + ServiceSupport.AdminGroup + " " + user);
    }

    static string Sid(string user)
    {
        return LocalUser.BuildAdminsList().Single(u => u.SamAccountName == user).Sid;
    }

    static string[] CloudAdmins(cloud::CloudServer cloud)
    {
        lock (cloud.Admins) return cloud.Admins.Select(a => (string)a["sam_account_name"]).OrderBy(n => n).ToArray();
    }

    static LocalAdminSync LoggedInSync(cloud::CloudServer cloud, bool freshCache)
    {
        ServiceSupport.Configure(ServiceSupport.Region, ServiceSupport.Credential);
        if (freshCache) File.Delete(CacheFile);
        Assert.True(AgentEndpoint.GetInstance().Login());
        var sync = new LocalAdminSync();
        sync.Start();
        return sync;
    }

    [Fact]
    public void FirstSyncUploadsAllThenOnlyChangesAndRetriesWhatFailed()
    {
        Admins("cpa_ann", "cpa_bob");
        using (var cloud = ServiceSupport.Cloud())
        {
            var sync = LoggedInSync(cloud, true);
            sync.StartSync();
            Assert.Single(cloud.Endpoints);
            Assert.Equal(new[] { "cpa_ann", "cpa_bob" }, CloudAdmins(cloud));

            Admins("cpa_ann", "cpa_carl");
            sync.StartSync();
            Assert.Equal(new[] { "cpa_ann", "cpa_carl" }, CloudAdmins(cloud));
            Assert.Single(cloud.Endpoints);
            sync.Stop();
        }

        Admins("cpa_ann");
        using (var down = ServiceSupport.Cloud())
        {
            var sync = LoggedInSync(down, false);
            down.Dispose();
            sync.StartSync();
            Assert.Contains("cpa_carl", File.ReadAllText(CacheFile));
            using (var cloud = ServiceSupport.Cloud())
            {
                Assert.True(AgentEndpoint.GetInstance().Login());
                sync.StartSync();
                Assert.DoesNotContain("cpa_carl", File.ReadAllText(CacheFile));
                Assert.Empty(cloud.Endpoints);
            }
            sync.Stop();
        }
    }

    [Fact]
    public void SetNewPasswordActionIsCarriedOutAndUnknownActionsFail()
    {
        Admins("cpa_ann");
        using (var cloud = ServiceSupport.Cloud())
        {
            var sync = LoggedInSync(cloud, true);
            sync.StartSync();
            string before = File.ReadAllLines("/etc/shadow").Single(l => l.StartsWith("cpa_ann:"));
            string reset = cloud.QueueSetPassword(Sid("cpa_ann"), "N3w-pass-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            string unknown = cloud.QueueAction(Sid("cpa_ann"), "unknown", null);
            sync.StartSync();
            sync.Stop();

            Assert.Equal("849657845", cloud.ActionUpdates[reset]["status"]);
            Assert.NotEqual(before, File.ReadAllLines("/etc/shadow").Single(l => l.StartsWith("cpa_ann:")));
            Assert.Equal("849657656", cloud.ActionUpdates[unknown]["status"]);
            Assert.Equal("849657532", cloud.ActionUpdates[unknown]["message"]);
        }
    }

    [Fact]
    public void CustomCommandsSyncIncrementallyOrReplaceAll()
    {
        Admins("cpa_ann");
        ServiceSupport.Configure(ServiceSupport.Region, ServiceSupport.Credential);
        File.Delete(CacheFile);
        using (var cloud = ServiceSupport.Cloud())
        {
            var agent = ServiceSupport.NewAgent();
            agent.StartDebug();
            Assert.True(ServiceSupport.WaitFor(() => cloud.Endpoints.Count == 1));

            Admins("cpa_ann", "cpa_bob");
            ServiceSupport.Call<object>(agent, "OnCustomCommand", 129);
            Assert.Equal(new[] { "cpa_ann", "cpa_bob" }, CloudAdmins(cloud));
            Assert.Single(cloud.Endpoints);

            ServiceSupport.Call<object>(agent, "OnCustomCommand", 130);
            Assert.Equal(2, cloud.Endpoints.Count);
            ServiceSupport.Stop(agent);
        }
    }

    [Fact]
    public void ChangesAreAddedRemovedAndRenamedAccounts()
    {
        var ann = new LocalUser { Sid = "S-1-22-1-1", SamAccountName = "ann" };
        var bob = new LocalUser { Sid = "S-1-22-1-2", SamAccountName = "bob" };
        var cached = new Dictionary<string, LocalUser> { { ann.Sid, ann }, { bob.Sid, bob } };
        var renamed = new LocalUser { Sid = ann.Sid, SamAccountName = "anna" };
        var carl = new LocalUser { Sid = "S-1-22-1-3", SamAccountName = "carl" };

        Assert.False(LocalAdminSync.AdminChanges.FindChanges(cached, new Dictionary<string, LocalUser>(cached), out var none));
        Assert.True(LocalAdminSync.AdminChanges.FindChanges(cached, new Dictionary<string, LocalUser> { { ann.Sid, renamed }, { carl.Sid, carl } }, out var changes));
        Assert.Equal(new[] { carl }, changes.Added);
        Assert.Equal(new[] { bob }, changes.Removed);
        Assert.Equal(new[] { renamed }, changes.Modified);
    }
}
