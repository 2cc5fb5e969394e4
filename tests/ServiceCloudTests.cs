extern alias service;
extern alias cloud;
using System;
using System.Linq;
using Xunit;
using AgentEndpoint = service::AgentEndpoint;
using CredProAgentService = service::BeldeZa.CredProAgent.CredProAgentService;
using CredProBeaconPayload = service::BeldeZa.CredProAgent.CredProBeaconPayload;

[Collection("service")]
public class ServiceCloudTests : IDisposable
{
    public void Dispose() => ServiceSupport.CloseAgents();

    internal static string[] BeaconKinds(cloud::CloudServer cloud)
    {
        lock (cloud.Beacons)
            return cloud.Beacons.Select(b => (string)((System.Collections.Generic.Dictionary<string, object>)b["custom"])["credpro_beacon_type"]).ToArray();
    }

    static System.Collections.Generic.Queue<CredProBeaconPayload> Payloads(CredProAgentService agent)
    {
        return (System.Collections.Generic.Queue<CredProBeaconPayload>)typeof(CredProAgentService)
            .GetProperty("PayloadsQueue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(agent);
    }

    [Fact]
    public void LoginStartsPollingAndTheStartupBeaconReachesTheCloud()
    {
        ServiceSupport.Configure(ServiceSupport.Region, ServiceSupport.Credential);
        using (var cloud = ServiceSupport.Cloud())
        {
            var agent = ServiceSupport.NewAgent();
            agent.StartDebug();
            Assert.True(ServiceSupport.WaitFor(() => BeaconKinds(cloud).Contains("AgentStartup") && Payloads(agent).Count == 0));
            Assert.True(AgentEndpoint.GetCurrentInstance().IsLoggedIn());
            using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", service::ApiRequestManager.PipeName))
                pipe.Connect(5000);

            ServiceSupport.Stop(agent);
            Assert.Equal(new[] { "AgentStartup", "AgentStop" }, BeaconKinds(cloud));
        }
    }

    [Fact]
    public void RefusedLoginLeavesTheServiceRunningLoggedOut()
    {
        ServiceSupport.Configure(ServiceSupport.Region, "wrong-credential");
        using (var cloud = ServiceSupport.Cloud())
        {
            var agent = ServiceSupport.NewAgent();
            agent.StartDebug();
            Assert.True(ServiceSupport.WaitFor(() => ServiceSupport.Log().Contains("Cloud login failed")));
            Assert.False(AgentEndpoint.GetCurrentInstance().IsLoggedIn());
            Assert.Equal(service::ServiceState.SERVICE_RUNNING, service::ServiceStatusSetter.LastState);
            Assert.Empty(BeaconKinds(cloud));
        }
    }

    [Fact]
    public void FailedSendsStayQueuedInOrderUntilTheCloudTakesThem()
    {
        ServiceSupport.Configure(ServiceSupport.Region, ServiceSupport.Credential);
        var agent = ServiceSupport.NewAgent();
        var queue = Payloads(agent);
        using (var cloud = ServiceSupport.Cloud())
            Assert.True(AgentEndpoint.GetInstance().Login());
        queue.Enqueue(CredProBeaconPayload.CreateSystemOffline());
        queue.Enqueue(CredProBeaconPayload.CreateSystemOnline());

        ServiceSupport.Call<object>(agent, "ProcessQueue");
        Assert.Equal(2, queue.Count);

        using (var cloud = ServiceSupport.Cloud())
        {
            // The restarted stand-in knows no token yet.
            Assert.True(AgentEndpoint.GetInstance().Login());
            ServiceSupport.Call<object>(agent, "ProcessQueue");
            Assert.Empty(queue);
            Assert.Equal(new[] { "SystemOffline", "SystemOnline" }, BeaconKinds(cloud));
        }
    }

    [Fact]
    public void OfflineBeaconAfterThreeFailedChecksAndOnlineOnlyAfterIt()
    {
        ServiceSupport.Configure(ServiceSupport.Region, ServiceSupport.Credential);
        var agent = ServiceSupport.NewAgent();
        var queue = Payloads(agent);
        for (int i = 0; i < 4; i++)
            ServiceSupport.Call<object>(agent, "CheckEndpoint");
        Assert.Single(queue);

        using (ServiceSupport.Cloud())
        {
            ServiceSupport.Call<object>(agent, "CheckEndpoint");
            Assert.Equal(2, queue.Count);
            ServiceSupport.Call<object>(agent, "CheckEndpoint");
            Assert.Equal(2, queue.Count);
        }
        Assert.Contains("Endpoint is Down, Beacon", ServiceSupport.Log());
        Assert.Contains("Endpoint now Up, Beacon", ServiceSupport.Log());
    }
}
