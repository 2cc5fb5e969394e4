extern alias service;
extern alias cloud;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using CloudServer = cloud::CloudServer;
using CredProAgentService = service::BeldeZa.CredProAgent.CredProAgentService;

/// <summary>
/// The service's test environment: its configuration in Mono's registry and the credential file,
/// its event log kept in files, and the cloud stand-in on localhost:8443.
/// </summary>
static class ServiceSupport
{
    public const string Region = "eu-test";
    public const string Credential = "credential-for-tests";
    public const string AdminGroup = "cpa_admins";
    static readonly string EventLogFolder = Path.Combine(Path.GetTempPath(), "credpro-eventlog");

    static ServiceSupport()
    {
        // The service and the cloud stand-in share this process's thread pool, and both block pool
        // threads on synchronous calls; a pool of two threads (one a core) then starves for seconds.
        ThreadPool.SetMinThreads(32, 32);
        if (Directory.Exists(EventLogFolder)) Directory.Delete(EventLogFolder, true);
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
        Environment.SetEnvironmentVariable("CREDPRO_ADMIN_GROUP", AdminGroup);
        // The machine fingerprint asks for its hash algorithm by one of the product's hidden
        // strings, which are not restored; the tests give that name a hash.
        CryptoConfig.AddAlgorithm(typeof(SHA256Managed), "849648265");
        // A beacon names the host program from the entry assembly, which a test host lacks. Under
        // Mono, running a program's entry point makes it the entry assembly; the updater's, with
        // no arguments, only prints its usage.
        if (Assembly.GetEntryAssembly() == null)
            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvoUpdater.exe"));
    }

    public static string CredentialFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "849649880", "849649558", "849649569");

    /// <summary>
    /// Writes the configuration (region empty when null, credential file absent when null) and
    /// makes the service read it afresh.
    /// </summary>
    public static void Configure(string region, string credential, bool uacFeature = false)
    {
        Registry.LocalMachine.DeleteSubKeyTree("849649825", false);
        using (var key = Registry.LocalMachine.CreateSubKey("849649825"))
        {
            key.SetValue("849649302", "localhost:8443/");
            key.SetValue("849654584", region ?? string.Empty);
            key.SetValue("849649285", 4);
            key.SetValue("849649467", 1);
            key.SetValue("849649424", uacFeature ? 1 : 0);
            key.SetValue("849649420", "install-tests");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(CredentialFile));
        if (credential == null) File.Delete(CredentialFile); else File.WriteAllText(CredentialFile, credential);

        var assembly = typeof(CredProAgentService).Assembly;
        assembly.GetType("MachineSettings").GetField("Instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        assembly.GetType("AgentEndpoint").GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        service::ServiceState2.GetInstance().SetReady(false);
        logMark = Entries().Length;
    }

    static int logMark;

    static string[] Entries()
    {
        if (!EventLog.Exists("Application")) return new string[0];
        using (var log = new EventLog("Application"))
        {
            var messages = new string[log.Entries.Count];
            for (int i = 0; i < messages.Length; i++) messages[i] = log.Entries[i].Message;
            return messages;
        }
    }

    public static CloudServer Cloud() => new CloudServer(8443, Region, Credential);

    static readonly System.Collections.Generic.List<CredProAgentService> Agents = new System.Collections.Generic.List<CredProAgentService>();

    public static CredProAgentService NewAgent()
    {
        var agent = new CredProAgentService();
        Agents.Add(agent);
        return agent;
    }

    /// <summary>
    /// Stops the services a test made and closes their named pipes, so that other tests own the
    /// names and no polling thread outlives its test.
    /// </summary>
    public static void CloseAgents()
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        foreach (var agent in Agents)
        {
            Stop(agent);
            ((Thread)typeof(CredProAgentService).GetField("_PollingThread", Private).GetValue(agent))?.Join(5000);
            foreach (var name in new[] { "_EndUserElevationManager", "_SecurePipeRequestManager", "_ApiRequestManager" })
            {
                object manager = typeof(CredProAgentService).GetField(name, Private).GetValue(agent);
                foreach (var field in manager.GetType().GetFields(Private))
                    if (field.FieldType == typeof(service::PipeListener))
                        ((service::PipeListener)field.GetValue(manager))?.Close();
            }
        }
        Agents.Clear();
    }

    public static void Stop(CredProAgentService agent)
    {
        typeof(CredProAgentService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(agent, null);
    }

    /// <summary>The lock file the README gives mono-service: named after the service.</summary>
    public const string LockFile = "/tmp/EvoNetAgentRemediate.lock";

    /// <summary>
    /// Starts the service the way the README does: under mono-service from its build folder, with
    /// a copy of Mono's configuration that gives the fingerprint's hash name a hash.
    /// </summary>
    public static Process StartUnderMonoService(string updateRepository = null)
    {
        string config = Path.Combine(Path.GetTempPath(), "credpro-monocfg");
        string machine = Path.Combine(config, "mono", "4.5", "machine.config");
        if (!File.Exists(machine))
        {
            Directory.CreateDirectory(config);
            TestSupport.Run("cp", "-r /etc/mono " + config);
            File.WriteAllText(machine, File.ReadAllText(machine)
                .Replace("</cryptoClasses>", "<cryptoClass agentHash=\"System.Security.Cryptography.SHA256Managed, mscorlib\"/></cryptoClasses>")
                .Replace("</cryptoNameMapping>", "<nameEntry name=\"849648265\" class=\"agentHash\"/></cryptoNameMapping>"));
        }
        File.Delete(LockFile);
        var start = new ProcessStartInfo("mono-service", "--debug -l:" + LockFile + " CredProAgent.exe")
        {
            WorkingDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "004_BeldeZa", "bin", "Debug")),
            UseShellExecute = false
        };
        start.EnvironmentVariables["MONO_CFG_DIR"] = config;
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = "/etc/mono/registry";
        if (updateRepository != null) start.EnvironmentVariables["WelnefenRepo"] = updateRepository;
        var process = Process.Start(start);
        WaitFor(() => File.Exists(LockFile));
        return process;
    }

    /// <summary>Stops a service run under mono-service as the README does, by its lock file's pid.</summary>
    public static bool StopUnderMonoService(Process service)
    {
        if (!service.HasExited)
            TestSupport.Run("kill", service.Id.ToString());
        return service.WaitForExit(20000);
    }

    public static T Call<T>(object target, string method, params object[] args)
    {
        return (T)target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
    }

    /// <summary>The messages the service logged since the last Configure, one a line.</summary>
    public static string Log()
    {
        var text = new StringBuilder();
        var entries = Entries();
        for (int i = logMark; i < entries.Length; i++)
            text.AppendLine(entries[i]);
        return text.ToString();
    }

    public static bool WaitFor(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(100);
        }
        return true;
    }
}
