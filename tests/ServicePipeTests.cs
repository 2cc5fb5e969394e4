extern alias service;
extern alias cloud;
extern alias uacext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ElevationCache = service::ElevationCache;

[Collection("service")]
public class ServicePipeTests : IDisposable
{
    public void Dispose() => ServiceSupport.CloseAgents();

    /// <summary>One request over a service pipe, through the countdown window's pipe client.</summary>
    internal static string Ask(string pipe, string message)
    {
        var client = new uacext::PipeClient(pipe);
        client.SetConnectTimeout(5000);
        client.Connect();
        try
        {
            client.SendMessageAsync(message).Wait();
            var reply = client.ReadResponse(20000);
            return reply == null ? null : Encoding.UTF8.GetString(reply);
        }
        finally
        {
            client.Disconnect();
        }
    }

    static string Grant(uint minutes) => Ask("UACExtNotifier", "{\"extend_uac\":{\"session\":0,\"timeout\":" + minutes + ",\"email\":\"ann@example.test\"}}");

    static string SecondsLeft() => Ask("UACExtNotifier", "{\"query_session_remaining_uac\":{\"session\":0}}");

    [Fact]
    public void GrantedUacSessionCountsDownInTheWindowUntilRevoked()
    {
        ServiceSupport.Configure(null, null, uacFeature: true);
        ServiceSupport.NewAgent();
        Assert.Contains("\"success\":true", Grant(5));
        Assert.Matches("\"seconds_remaining\":(29\\d|300)", SecondsLeft());

        string title = null;
        var closed = TestSupport.RunForm(() => new uacext::CountdownForm(300), form =>
        {
            new Thread(() =>
            {
                Thread.Sleep(2500);
                form.Invoke(new Action(() => title = form.Text));
                Grant(0);
            }) { IsBackground = true }.Start();
        }, TimeSpan.FromSeconds(20));
        Assert.Matches("^UAC window: 4 minutes and \\d+ seconds left$", title);
        Assert.True(closed);
        Assert.Contains("\"seconds_remaining\":0", SecondsLeft());
    }

    [Fact]
    public void ViewerListsAndRevokesTheRequestsTheServiceHolds()
    {
        ServiceSupport.Configure(ServiceSupport.Region, ServiceSupport.Credential);
        using (var cloud = ServiceSupport.Cloud())
        {
            cloud.Elevations.Add(new Dictionary<string, object> { { "guid", "g-sent" }, { "status", "pending" }, { "user_id", "ann" } });
            cloud.Elevations.Add(new Dictionary<string, object> { { "guid", "g-ok" }, { "status", "approved" }, { "user_id", "ann" } });
            ServiceSupport.NewAgent().StartDebug();
            Assert.True(ServiceSupport.WaitFor(() => (Ask("AgentRequestViewer", "requests") ?? "").Contains("g-ok")));

            string list = Ask("AgentRequestViewer", "requests");
            Assert.Matches("\"ApprovedRequests\":\\[\\{[^]]*\"g-ok\"", list);
            Assert.Matches("\"SentRequests\":\\[\\{[^]]*\"g-sent\"", list);
            Assert.Equal("revoked", Ask("AgentRequestViewer", "guid: g-ok"));
            Assert.DoesNotContain("g-ok", Ask("AgentRequestViewer", "requests"));
            Assert.StartsWith("not found", Ask("AgentRequestViewer", "sha256: 00"));
        }
    }

    [Fact]
    public void UserApiPipeResolvesUsersSendsPushesAndFiltersRulesThroughTheCloud()
    {
        ServiceSupport.Configure(ServiceSupport.Region, ServiceSupport.Credential);
        var file = System.IO.Path.GetTempFileName();
        System.IO.File.WriteAllText(file, "tool");
        string fileHash;
        using (var sha = System.Security.Cryptography.SHA256.Create())
            fileHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("tool"))).Replace("-", "").ToLower();
        using (var cloud = ServiceSupport.Cloud())
        {
            cloud.Users["ann"] = true;
            foreach (var rule in new[] { new[] { "ann", "00" }, new[] { "bob", fileHash }, new[] { "carl", "11" } })
                cloud.Rules.Add(new Dictionary<string, object> { { "id", cloud.Rules.Count + 1 }, { "name", rule[0] }, { "sha_hash", rule[1] }, { "status", "allow" }, { "enabled", true } });
            ServiceSupport.NewAgent().StartDebug();
            Assert.True(ServiceSupport.WaitFor(() => service::AgentEndpoint.GetCurrentInstance().IsLoggedIn()));
            Thread.Sleep(500);

            string known = Ask("CredProAgentApi", "{\"resolve_user\":{\"user\":\"ann\"}}");
            Assert.Contains("\"resolved_user\":\"ann\"", known);
            Assert.Contains("\"mfa_enabled\":true", known);
            string unknown = Ask("CredProAgentApi", "{\"resolve_user\":{\"user\":\"bob\"}}");
            Assert.Contains("\"error_response\"", unknown);
            Assert.DoesNotContain("resolved_user", unknown);

            string push = Ask("CredProAgentApi", "{\"send_push\":{\"user\":\"ann\"}}");
            Assert.Contains("\"mfa_enabled\":true", push);
            Assert.Contains("\"resolved_user\":\"ann\"", push);
            Assert.Contains("\"request_id\":\"" + cloud.Pushes.Single().Key + "\"", push);
            string unknownPush = Ask("CredProAgentApi", "{\"send_push\":{\"user\":\"bob\"}}");
            Assert.Contains("\"error_response\"", unknownPush);
            Assert.DoesNotContain("request_id", unknownPush);

            string Rules(string filter) => string.Join(",", System.Text.RegularExpressions.Regex.Matches(
                Ask("CredProAgentApi", "{\"elevation_rules\":{" + filter + "}}"), "\"name\":\"(\\w+)\"").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value));
            Assert.Equal("ann,bob,carl", Rules("\"rules_type\":0"));
            Assert.Equal("ann", Rules("\"rules_type\":1,\"full_username\":\"ann\""));
            Assert.Equal("bob", Rules("\"rules_type\":2,\"file_path\":\"" + file + "\""));
        }
    }

    /// <summary>
    /// A pipe closes while its client is leaving: the leaving connection holds its server while it
    /// asks for the listener's list, and the close must not hold the list while it waits for the
    /// server.
    /// </summary>
    [Fact]
    public void PipeClosesWhileItsClientLeaves()
    {
        var listener = new service::PipeListener("close-test", message => message);
        var servers = (List<service::PipeServer>)typeof(service::PipeListener).GetField("_servers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(listener);
        var server = servers[0];
        var client = new System.IO.Pipes.NamedPipeClientStream(".", "close-test");
        client.Connect(5000);
        Assert.True(ServiceSupport.WaitFor(() => { lock (servers) return servers.Count == 2; }));

        // Runs first among the server's Disconnected handlers, while the leaving connection holds
        // the server: it waits until the close holds the listener's list.
        var leaving = new ManualResetEventSlim();
        var field = typeof(service::PipeServer).GetField("Disconnected", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        EventHandler<service::TextEventArgs> first = (sender, e) =>
        {
            leaving.Set();
            for (int i = 0; i < 100 && Monitor.TryEnter(servers); i++) { Monitor.Exit(servers); Thread.Sleep(10); }
        };
        field.SetValue(server, Delegate.Combine(first, (Delegate)field.GetValue(server)));

        client.Dispose();
        Assert.True(leaving.Wait(5000));
        var close = new Thread(listener.Close) { IsBackground = true };
        close.Start();
        Assert.True(close.Join(10000));
    }

    [Fact]
    public void GrantsExpireAndNeedTheFeature()
    {
        ServiceSupport.Configure(null, null, uacFeature: true);
        var cache = ElevationCache.GetInstance();
        var grants = (Dictionary<uint, ElevationCache.GrantEntry>)typeof(ElevationCache)
            .GetField("_cache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(cache);
        grants[7] = new ElevationCache.GrantEntry { ExpiresUtc = DateTime.UtcNow.AddSeconds(-1) };
        grants[8] = new ElevationCache.GrantEntry { ExpiresUtc = DateTime.UtcNow.AddSeconds(90.7) };

        Assert.False(cache.TryGetGrant(7, out _));
        Assert.False(grants.ContainsKey(7));
        Assert.True(cache.GetRemainingSeconds(8, out uint left));
        Assert.InRange(left, 89u, 90u);

        ServiceSupport.Configure(null, null, uacFeature: false);
        Assert.False(cache.GetRemainingSeconds(8, out left));
        Assert.Equal(0u, left);
        Assert.False(cache.UpdateGrant(8, 5, "r", out string error));
        Assert.Equal("849648388", error);
    }
}
