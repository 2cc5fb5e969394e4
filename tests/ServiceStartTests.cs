extern alias service;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Win32;
using Xunit;
using CredProAgentService = service::BeldeZa.CredProAgent.CredProAgentService;
using CredProBeaconPayload = service::BeldeZa.CredProAgent.CredProBeaconPayload;
using ElevateBlockPayload = service::BeldeZa.CredProAgent.ElevateBlockPayload;
using MachineSettings = service::MachineSettings;
using ServiceState = service::ServiceState;
using ServiceStatusSetter = service::ServiceStatusSetter;

[Collection("service")]
public class ServiceStartTests : IDisposable
{
    public void Dispose() => ServiceSupport.CloseAgents();

    [Fact]
    public void StartWithoutRegionOrCredentialRunsAndSaysWhatIsMissing()
    {
        ServiceSupport.Configure(null, null);
        var agent = ServiceSupport.NewAgent();
        agent.StartDebug();
        Assert.Contains("Service started but could not login to cloud due to missing: username, password", ServiceSupport.Log());
        Assert.Equal(ServiceState.SERVICE_RUNNING, ServiceStatusSetter.LastState);
        using (var key = Registry.LocalMachine.OpenSubKey("849649825"))
            Assert.Equal(1, key.GetValue("Running"));

        ServiceSupport.Stop(agent);
        Assert.Contains("Service shutdown: Version: ", ServiceSupport.Log());
        Assert.Equal(ServiceState.SERVICE_STOPPED, ServiceStatusSetter.LastState);
        Assert.True(service::ServiceState2.GetInstance().IsReady());
    }

    [Fact]
    public void StartWithOnlyTheRegionMissingNamesOnlyIt()
    {
        ServiceSupport.Configure(null, ServiceSupport.Credential);
        ServiceSupport.NewAgent().StartDebug();
        Assert.Contains("due to missing: username, " + Environment.NewLine, ServiceSupport.Log());
    }

    [Fact]
    public void CustomCommandReopensTheApiPipes()
    {
        ServiceSupport.Configure(null, null);
        var agent = ServiceSupport.NewAgent();
        agent.StartDebug();
        ServiceSupport.Call<object>(agent, "OnCustomCommand", 128);
        Assert.Contains("API Pipes are closed, reopening.", ServiceSupport.Log());
        using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", service::ApiRequestManager.PipeName))
            pipe.Connect(5000);
    }

    [Fact]
    public void SettingsTakeNumbersFromTextAndKeepDefaultsOutOfRange()
    {
        ServiceSupport.Configure(ServiceSupport.Region, null);
        using (var key = Registry.LocalMachine.OpenSubKey("849649825", true))
        {
            key.SetValue("849649521", "# 30 ");   // retry delay, from text
            key.SetValue("849649491", 60);       // session minutes, out of 1..59
            key.SetValue("849649285", "three");  // retry count, not a number
        }
        var settings = MachineSettings.GetInstance();
        Assert.Equal(30, settings.GetRetryDelay());
        Assert.Equal(5, settings.GetSessionMinutes());
        Assert.Equal(3, settings.GetLogLevel());
        Assert.Equal("localhost:8443/", settings.GetProviderUrl());
    }

    [Fact]
    public void BeaconTypeTravelsAsItsNameThroughJson()
    {
        ServiceSupport.Configure(null, null);
        var serializer = new DataContractJsonSerializer(typeof(CredProBeaconPayload));
        var stream = new MemoryStream();
        serializer.WriteObject(stream, CredProBeaconPayload.CreateSystemOffline());
        Assert.Contains("\"credpro_beacon_type\":\"SystemOffline\"", Encoding.UTF8.GetString(stream.ToArray()));
        stream.Position = 0;
        var back = (CredProBeaconPayload)serializer.ReadObject(stream);
        var custom = typeof(CredProBeaconPayload).GetProperty("custom", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(back);
        Assert.Equal(CredProBeaconPayload.BeaconType.SystemOffline, ((CredProBeaconPayload.Custom)custom).GetBeaconType());
    }

    [Fact]
    public void ElevateBlockMustDecodeToItsStatedSize()
    {
        Assert.Equal(3, ElevateBlockPayload.FromJson("{\"block\":\"QUJD\",\"blocksize\":3,\"reason\":\"r\"}").GetBlockBytes().Length);
        Assert.ThrowsAny<Exception>(() => ElevateBlockPayload.FromJson("{\"block\":\"QUJD\",\"blocksize\":4,\"reason\":\"r\"}"));
    }
}
