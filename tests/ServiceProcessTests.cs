extern alias updatesrv;
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

/// <summary>The service as a real process under mono-service, where an unhandled fault ends it.</summary>
[Collection("service")]
public class ServiceProcessTests
{
    [Fact]
    public void EveryPipeAnswersRepeatedlyUntilTheServiceStopsWithItsBeacon()
    {
        ServiceSupport.Configure(ServiceSupport.Region, ServiceSupport.Credential, uacFeature: true);
        using (var cloud = ServiceSupport.Cloud())
        {
            cloud.Users["ann"] = false;
            var service = ServiceSupport.StartUnderMonoService();
            try
            {
                Assert.True(ServiceSupport.WaitFor(() => ServiceCloudTests.BeaconKinds(cloud).Contains("AgentStartup")));
                for (int i = 0; i < 3; i++)
                {
                    Assert.Contains("\"ApprovedRequests\"", ServicePipeTests.Ask("AgentRequestViewer", "requests"));
                    Assert.Contains("\"seconds_remaining\"", ServicePipeTests.Ask("UACExtNotifier", "{\"query_session_remaining_uac\":{\"session\":0}}"));
                    Assert.Contains("\"resolved_user\":\"ann\"", ServicePipeTests.Ask("CredProAgentApi", "{\"resolve_user\":{\"user\":\"ann\"}}"));
                }
                Assert.True(ServiceSupport.StopUnderMonoService(service));
                Assert.Equal(new[] { "AgentStartup", "AgentStop" }, ServiceCloudTests.BeaconKinds(cloud));
            }
            finally
            {
                ServiceSupport.StopUnderMonoService(service);
            }
        }
    }

    [Fact]
    public void TheUpdaterRunsFromTheServiceFolderAMinuteAfterStart()
    {
        ServiceSupport.Configure(null, null);
        using (var key = Registry.LocalMachine.OpenSubKey("849649825", true))
            key.SetValue("849649467", 0);
        var repository = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(repository, "update"));
        File.WriteAllText(Path.Combine(repository, "update", "EvoAgent"), "{\"checksum\":\"00\",\"version\":\"0.0.0.1\",\"name\":\"EvoAgent.zip\"}");
        var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvoUpdater", "EvoUpdater.log");
        File.Delete(log);
        using (new updatesrv::UpdateServer(repository, 8081))
        {
            var service = ServiceSupport.StartUnderMonoService("http://127.0.0.1:8081");
            try
            {
                Assert.True(ServiceSupport.WaitFor(() => File.Exists(log) && System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(log), @"\[(INF|ERR)\]"), 100));
                Assert.Contains("Starting updater: " + Path.Combine(service.StartInfo.WorkingDirectory, "EvoUpdater.exe"), ServiceSupport.Log());
                Assert.DoesNotContain("Failed to get update information", File.ReadAllText(log));
            }
            finally
            {
                ServiceSupport.StopUnderMonoService(service);
            }
        }
    }
}
