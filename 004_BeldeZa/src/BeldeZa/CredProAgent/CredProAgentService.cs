/*
 * Runs the agent as a Windows service that, after a cloud login, starts the elevation, API pipe,
 * local-admin and rules components and sends status beacons. OnStart reports progress to the
 * Service Control Manager, logs host details and subscribes to the JWT login event, whose handler
 * starts one polling thread. That thread renews the token every second and, every sixtieth pass
 * while logged in, checks that the provider URL is reachable and drains a shared payload queue to
 * the beacon API. Several threads add payloads under the queue's lock. OnStop marks the shared
 * service state ready, which ends polling, and flushes a final stop beacon.
 */
using BeldeZa.Beacon;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Reflection;
using Sharpbrake.Client;
using System.DirectoryServices.AccountManagement;

namespace BeldeZa.CredProAgent
{
    /// <summary>
    /// Windows service host that owns the agent's component managers, the beacon payload queue, the
    /// polling thread and the updater timer.
    /// </summary>
    public class CredProAgentService : ServiceBase
    {
        #region Declared Objects
        /// <summary>
        /// Started in OnStart after a valid configuration, and again in user context from the JWT
        /// login handler.
        /// </summary>
        private EndUserElevationManager _EndUserElevationManager;
        /// <summary>
        /// Creates the user API pipes after login; RestartApiPipes closes and recreates them.
        /// </summary>
        private ApiRequestManager _ApiRequestManager;
        /// <summary>
        /// Started after login and stopped in OnStop; custom commands also drive its incremental
        /// and full syncs through this field.
        /// </summary>
        private LocalAdminSync _LocalAdminSupervisor;
        /// <summary>
        /// Shared instance from RulesManager.GetInstance; disposed in OnStop.
        /// </summary>
        private RulesManager _RulesManager;
        private SecurePipeRequestManager _SecurePipeRequestManager;
        /// <summary>
        /// The queue is filled from OnStart, CheckEndpoint and OnStop and emptied only in
        /// ProcessQueue, which runs on the polling thread and in OnStop; each holds its lock.
        /// </summary>
        private Queue<CredProBeaconPayload> PayloadsQueue { get; set; } = new Queue<CredProBeaconPayload>();
        /// <summary>
        /// Stays null when the updater is disabled in machine settings.
        /// </summary>
        private Timer _UpdateTimer;
        /// <summary>
        /// Counts ProcessQueue runs that threw since the last successful send; only the first
        /// failure in a row is logged, so an outage does not flood the log.
        /// </summary>
        private int _nBeaconFailureCount;
        /// <summary>
        /// Set once by SafeStartPollingThread, so later login events do not start another polling
        /// loop.
        /// </summary>
        private Thread _PollingThread;
        /// <summary>
        /// Time of the last HEAD request that completed; it starts at DateTime.MinValue, so the
        /// first ShouldCheckEndpoint call always returns true.
        /// </summary>
        private DateTime _LastConnectionCheck;
        /// <summary>
        /// Consecutive failed endpoint checks; 3 triggers the offline beacon and a later success
        /// after 3 or more triggers the online beacon.
        /// </summary>
        private int _nConnectionFailCount;
        private System.ComponentModel.IContainer components;

        #endregion

        #region Declared Variables
        /// <summary>
        /// Number of one-second passes in each polling cycle; the endpoint check and queue flush
        /// run only on the pass where the counter is 0.
        /// </summary>
        private const int EXTRA_PROCESSING_ITERATIONS = 60;
        #endregion

        /// <summary>
        /// Creates the component managers up front, so OnStart and the login handler only have to
        /// start them.
        /// </summary>
        public CredProAgentService()
        {
            InitializeComponent();

            // The service name must be set before the SCM or the base class use it.
            this.ServiceName = BeldeZa.LoginAgent.Constants.Services.AGENT_SERVICE_NAME;
            _EndUserElevationManager = new EndUserElevationManager(this);
            _ApiRequestManager = new ApiRequestManager(this);
            _LocalAdminSupervisor = new LocalAdminSync();
            _RulesManager = RulesManager.GetInstance();

            // Setting the update timer to timeout 60 seconds after CredProService starts and then every 60 minutes
            if (!MachineSettings.GetInstance().GetIsUpdaterDisabled())
            {
                // The timer is kept in a field so it stays referenced for the life of the service.
                // It is only created when GetIsUpdaterDisabled returns false.
                _UpdateTimer = new Timer(new TimerCallback(RunUpdaterTimerProc), null, TimeSpan.FromSeconds(60), TimeSpan.FromMinutes(60));
            }
            _SecurePipeRequestManager = new SecurePipeRequestManager();
        }

        #region Event and Logic Handling
        /// <summary>
        /// Sleep interval for each pass of the polling loop.
        /// </summary>
        static readonly TimeSpan ONE_SECOND = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Runs the start sequence directly, outside the Service Control Manager, with no
        /// arguments.
        /// </summary>
        public void StartDebug()
        {
            OnStart(null);
        }
        ///<summary>
        /// When implemented in a derived class, executes when a Start command is sent to the service by the Service Control Manager (SCM) or when the operating system starts (for a service that starts automatically). Specifies actions to take when the service starts.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Any exception is logged and then rethrown, so the service start fails instead of
            // running half set up.
            try
            {
                EventLog.SourceExists(Logger.EventSourceName);
                // Reports START_PENDING with a 10000 ms wait hint, telling the SCM to wait that
                // long before it considers startup hung.
                var serviceStatus = new ServiceStatusBlock
                {
                    dwCurrentState = ServiceState.SERVICE_START_PENDING,
                    dwWaitHint = 10000
                };
                ServiceStatusSetter.SetServiceStatus(ServiceHandle, ref serviceStatus);

                // Log level and configuration reader are set before LogStartupInfo, which checks
                // the debug level.
                Logger.SetDebugLevel(MachineSettings.GetInstance().GetLogLevel());
                AgentBootstrapper.SetConfigurationReader(MachineSettings.GetInstance());

                LogStartupInfo();

                // Case-insensitive prefix match on the provider URL chooses the cloud access token
                // and migrator environment.
                if (MachineSettings.GetInstance().GetProviderUrl().ToLower().StartsWith(string.Concat(BeldeZa.LoginAgent.Constants.Brakeman.BRAKEMAN)))
                {
                    BeaconApi.SetAccessToken(BeldeZa.LoginAgent.Constants.Brakeman.CREDENTIAL_PROTECTION_AGENT_BRAKEMAN);
                    LegacyEndpointMigrator.SetEnvironment(BeldeZa.LoginAgent.Constants.Brakeman.ENVIRONMENT_CLOUD);
                }
                // Records in the registry that the service is running.
                MachineSettings.GetInstance().WriteRegistryValue(BeldeZa.LoginAgent.Constants.Registry.RUNNING, 1);

                // Login and monitoring start only when region and license text are both non-empty;
                // otherwise the service still reports RUNNING but only logs a warning.
                if (!string.IsNullOrEmpty(MachineSettings.GetInstance().GetRegion()) &&
                    !string.IsNullOrEmpty(MachineSettings.GetInstance().GetLicenseText()))
                {
                    // The handler is subscribed before LoginOnTimer is called, so a login raised
                    // by that call reaches Instance_JwtLoginSucceededEvent.
                    AgentEndpoint.GetInstance().JwtLoginSucceededEvent += Instance_JwtLoginSucceededEvent;
                    AgentEndpoint.GetInstance().LoginOnTimer();

                    // The startup payload waits in the queue until the polling thread's first
                    // flush after login.
                    lock (PayloadsQueue) PayloadsQueue.Enqueue(CredProBeaconPayload.CreateAgentStartup());

                    _EndUserElevationManager.StartMonitoring();
                    _RulesManager.ReloadRulesFile();
                }
                else
                {
                    // Builds one warning that lists each missing setting, so both can appear in
                    // the same message.
                    StringBuilder sbBadConfig = new StringBuilder("Service started but could not login to cloud due to missing: ");
                    if (string.IsNullOrEmpty(MachineSettings.GetInstance().GetRegion()))
                    {
                        sbBadConfig.Append("username, ");
                    }
                    if (string.IsNullOrEmpty(MachineSettings.GetInstance().GetLicenseText()))
                    {
                        sbBadConfig.Append("password");
                    }

                    Logger.LogWarning(sbBadConfig.ToString());
                }

                // The same status block is reused, keeping its wait hint, to report RUNNING once
                // setup is done.
                serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
                ServiceStatusSetter.SetServiceStatus(ServiceHandle, ref serviceStatus);
            }
            catch (Exception ex)
            {
                Logger.LogError("OnStart: EXCEPTION " + ServiceName, ex);
                throw;
            }
        }

        /// <summary>
        /// Runs on each successful JWT login; only the polling thread start is guarded against
        /// repeats, the other steps run every time.
        /// </summary>
        private void Instance_JwtLoginSucceededEvent(object sender, PayloadHolder args)
        {
            SafeStartPollingThread();
            _EndUserElevationManager.StartMonitoringInUserContext();
            _ApiRequestManager.CreateUserPipes();
            _LocalAdminSupervisor.Start();
            _RulesManager.SendRuleEvaluationRequestToUi();
        }

        /// <summary>
        /// The null check keeps the polling thread to a single instance.
        /// </summary>
        private void SafeStartPollingThread()
        {
            if (_PollingThread == null)
            {
                _PollingThread = new Thread(BeaconsThreadProc);
                _PollingThread.Start();
            }
        }

        /// <summary>
        /// Sends queued payloads in FIFO order while holding the queue lock, so no payload can be
        /// added during a flush.
        /// </summary>
        private void ProcessQueue()
        {
            Beacon.Beacon bnRemovedPayload = null;
            try
            {
                var cpBeaconInstance = CreateBeaconApi();

                lock (PayloadsQueue)
                while (PayloadsQueue.Count > 0)
                {
                    // Peek before sending and Dequeue only after SendBeacon returns, so a payload
                    // whose send throws stays at the head and is retried on the next flush.
                    bnRemovedPayload = PayloadsQueue.Peek();
                    var bnBeacon = cpBeaconInstance.SendBeacon(bnRemovedPayload);
                    PayloadsQueue.Dequeue();
                    Logger.LogDetails(string.Format("Successfully sent beacon to cloud :{0} ", bnBeacon));

                    // Any successful send resets the failure streak, so the next failure is logged
                    // again.
                    _nBeaconFailureCount = 0;
                }

            }
            catch (Exception ex)
            {
                // An exception ends the whole flush; the payloads still queued wait for the next
                // cycle.
                _nBeaconFailureCount += 1;
                if (_nBeaconFailureCount == 1)
                {
                    // bnRemovedPayload names the payload that failed, or is null if creating the
                    // beacon API threw first.
                    Logger.LogError(string.Format("Failed to create CpBeacon {0}", bnRemovedPayload), ex);
                }

            }
        }

        ///<summary>
        /// When implemented in a derived class, executes when a Stop command is sent to the service by the Service Control Manager (SCM). Specifies actions to take when a service stops running.
        protected override void OnStop()
        {
            // Reports STOP_PENDING with a 10000 ms hint before the shutdown steps, which may
            // include a network send.
            var serviceStatus = new ServiceStatusBlock
            {
                dwCurrentState = ServiceState.SERVICE_STOP_PENDING,
                dwWaitHint = 10000
            };
            ServiceStatusSetter.SetServiceStatus(ServiceHandle, ref serviceStatus);
            try
            {
                Logger.LogInfo("Service shutting down... Version: " + GetAgentFileVersion());
                // Marking the state ready ends BeaconsThreadProc's loop and makes
                // ShouldCheckEndpoint return false.
                ServiceState2.GetInstance().SetReady(true);

                _LocalAdminSupervisor.Stop();
                _RulesManager.Dispose();

                // The stop beacon is queued and flushed on this thread only when an endpoint
                // instance exists.
                if (AgentEndpoint.GetCurrentInstance() != null)
                {
                    lock (PayloadsQueue) PayloadsQueue.Enqueue(CredProBeaconPayload.CreateAgentStop());
                    ProcessQueue();
                }

            }
            catch { }
            // Exceptions above are swallowed, so the service still reports STOPPED.
            Logger.LogInfo("Service shutdown: Version: " + GetAgentFileVersion());
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
            ServiceStatusSetter.SetServiceStatus(ServiceHandle, ref serviceStatus);
        }

        private string GetAgentFileVersion()
        {
            // Reads the file version of the running assembly from its file on disk.
            var fileInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            return fileInfo.FileVersion;
        }

        #endregion

        #region Logging

        /// <summary>
        /// Builds one block of host, user and OS details plus the agent's registry values; it is
        /// logged only at debug level 3 or higher.
        /// </summary>
        private void LogStartupInfo()
        {
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append("Service started: Version: " + GetAgentFileVersion() + "\n");
            sbLog.Append("Agent Version: " + MachineSettings.GetInstance().GetMachineFingerprint() + "\n");
            sbLog.Append("MachineName: " + Environment.MachineName + "\n");
            bool bIsEpm = AdminAccountResolver.HasAdminAccount();
            sbLog.Append(string.Format("Running as an EPM Engine: {0}", AdminAccountResolver.HasAdminAccount()));
            if (bIsEpm)
            {
                sbLog.Append("\tEPM Version: " + AdminAccountResolver.GetAdminAccount());
            }
            sbLog.Append('\n');
            sbLog.Append("UserName: " + Environment.UserName + " Domain: " + Environment.GetEnvironmentVariable("USERDOMAIN") + "\n");
            sbLog.Append("CurrentUserSid: " + DeviceInfo.GetSystemCurrentUserSid() + "\n");
            sbLog.Append(string.Format("Version: {0}\n", Environment.OSVersion));
            sbLog.Append("OSArchitecture: " + VersionHelper.GetFullVersion() + "\n");
            sbLog.Append("ProgramFiles(x86): " + Environment.GetEnvironmentVariable("ProgramFiles(x86)") + "\n");
            string architecture_3264 = VersionHelper.GetStoredValue();
            if (!string.IsNullOrEmpty(architecture_3264))
            {
                sbLog.Append("PROCESSOR_ARCHITEW6432: " + architecture_3264 + "\n");
            }

            // Find specific instaalation data of interest
            Microsoft.Win32.RegistryKey reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\GalbeRoLoginAgent");
            // The finally block disposes the registry key even if reading a value throws.
            try
            {
                if (reg != null)
                {
                    foreach (var regkey in reg.GetValueNames())
                    {
                        string sLog = string.Format("Value: [{0}]", reg.GetValue(regkey));
                        // Case-insensitive match on the proxy password value name; the masking
                        // keeps only the first four characters of the formatted text, which come
                        // from the fixed prefix, so "Value: [abc]" (12 characters) becomes "Valu"
                        // followed by eight asterisks.
                        if (string.Compare(regkey, "SecureProxyPassword", true) == 0 && sLog.Length > 4)
                        {
                            sLog = sLog.Substring(0, 4) + new string('*', sLog.Length - 4);
                        }
                        sbLog.Append(regkey + " : " + sLog + "\n");
                    }
                }
            }
            finally
            {
                if (reg != null) reg.Dispose();
            }

            // The collected details are logged only at debug level 3 or higher.
            if (Logger.GetDebugLevel() >= 3)
            {
                Logger.LogDebug(sbLog.ToString());
            }

            // Log all env vairables
            if (Logger.GetDebugLevel() >= 4)
            {
                // At level 4 or higher every environment variable is also logged, as one name and
                // value per line.
                StringBuilder sbEnv = new StringBuilder("Environment variable leve details...\n");
                foreach (System.Collections.DictionaryEntry env in Environment.GetEnvironmentVariables())
                {
                    sbEnv.Append(string.Format("{0} : {1}\n", env.Key, env.Value));
                }
                Logger.LogDetails(sbEnv.ToString());
            }
        }

        #endregion

        #region Beacon Methods
        /// <summary>
        /// Beacon API bound to the current endpoint instance; ProcessQueue fetches it at the start
        /// of each flush.
        /// </summary>
        internal BeaconApi CreateBeaconApi()
        {
            return BeaconApi.GetInstance(AgentEndpoint.GetCurrentInstance());
        }

        /// <summary>
        /// Polling loop that runs until OnStop marks the service ready; each pass sleeps one
        /// second.
        /// </summary>
        private void BeaconsThreadProc()
        {
            int nCounter = 0;
            while (!ServiceState2.GetInstance().IsReady())
            {
                // The token call runs on every pass; its argument is true only on the pass that
                // starts a cycle.
                AgentEndpoint.GetInstance().GenerateJwtToken(nCounter == 0);
                // With 60 passes a cycle, the check and flush happen about once a minute, and only
                // while logged in.
                if (nCounter == 0 && AgentEndpoint.GetInstance().IsLoggedIn())
                {
                    CheckEndpoint();
                    ProcessQueue();
                }

                System.Threading.Thread.Sleep(ONE_SECOND);
                nCounter += 1;
                // The counter runs 0 to 59, then wraps to 0 to start a new cycle.
                if (nCounter == EXTRA_PROCESSING_ITERATIONS)
                {
                    nCounter = 0;  // Sleep for one minute...
                }
            }
        }

        /// <summary>
        /// Tracks reachability and queues offline or online beacons when the state changes; these
        /// go out in the ProcessQueue call that follows.
        /// </summary>
        private void CheckEndpoint()
        {
            // Check that we have a live internet connection.  If the endpoint is down then we will count the failures
            // and send a beacon if a it appears down
            if (ShouldCheckEndpoint())
            {
                if (!CheckEndpointOk())
                {
                    _nConnectionFailCount += 1;
                    // Equality rather than >= makes the offline beacon fire once per outage, on
                    // the third failed check in a row.
                    if (_nConnectionFailCount == 3)
                    {
                        // Send beacon that we are down
                        lock (PayloadsQueue) PayloadsQueue.Enqueue(CredProBeaconPayload.CreateSystemOffline());
                        Logger.LogInfo("Endpoint is Down, Beacon");
                    }
                }
                else
                {
                    // The online beacon is sent only if an offline beacon was queued before, which
                    // takes at least three failures.
                    if (_nConnectionFailCount >= 3)
                    {
                        lock (PayloadsQueue) PayloadsQueue.Enqueue(CredProBeaconPayload.CreateSystemOnline());
                        Logger.LogInfo("Endpoint now Up, Beacon");
                    }
                    _nConnectionFailCount = 0;
                    // The upgrade check runs after each successful endpoint check.
                    UpdateEndpoint();
                }
            }
        }

        /// <summary>
        /// Returns false once shutdown has begun; otherwise it returns true when more than 10
        /// minutes have passed since the last completed request or after any failure, so a healthy
        /// endpoint is checked about every 10 minutes and a failing one every cycle.
        /// </summary>
        private bool ShouldCheckEndpoint()
        {
            if (!ServiceState2.GetInstance().IsReady())
            {
                if ((DateTime.Now - _LastConnectionCheck).TotalMinutes > 10)
                {
                    return true;
                }

                if (_nConnectionFailCount > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends a synchronous HEAD request to the provider URL over HTTPS; true only for status
        /// 200, and any exception is logged and gives false.
        /// </summary>
        private bool CheckEndpointOk()
        {
            try
            {
                using (var clientForAuthenticatedApiAccess = new HttpClient())
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, Constants.Http.HTTPS + MachineSettings.GetInstance().GetProviderUrl()))
                {
                    var req = clientForAuthenticatedApiAccess.SendAsync(request);
                    req.Wait();
                    if (req.Exception != null)
                        throw req.Exception;

                    // The timestamp is updated once the request completes, even if the status is
                    // not 200.
                    _LastConnectionCheck = DateTime.Now;

                    // The response is disposed after its status code is read.
                    using (req.Result)
                        return req.Result.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Internet Connection Failed " + MachineSettings.GetInstance().GetDomain(), ex);
            }

            return false;
        }

        /// <summary>
        /// Upgrade check errors are logged and swallowed, so they cannot break the polling loop.
        /// </summary>
        private void UpdateEndpoint()
        {
            try
            {
                AgentService.GetInstance(AgentEndpoint.GetCurrentInstance()).CheckForUpgrade();
            }
            catch (Exception ex)
            {
                Logger.LogError("Failure in CheckForUpgrade", ex, false);
            }
        }
        /// <summary>
        /// Public so the supervisor's custom command can reopen closed pipes; it closes the user
        /// pipes before recreating them.
        /// </summary>
        public void RestartApiPipes()
        {
            try
            {
                Logger.LogInfo("API Pipes are closed, reopening.");
                _ApiRequestManager.CloseUserPipes();
                _ApiRequestManager.CreateUserPipes();
            }
            catch (Exception ex)
            {
                Logger.LogError("Failure in RestartApiPipes: " + ex.Message, ex, false);
            }
        }

        /// <summary>
        /// Maps SCM custom command codes to agent actions; codes it does not recognise go to the
        /// base class.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            switch (command)
            {
                case (int)Constants.CustomSupervisorCommands.RestartApiPipes:
                    RestartApiPipes();
                    break;
                case (int)Constants.CustomSupervisorCommands.IncrementalSyncAdmins:
                    IncrementalSyncAdmins();
                    break;
                case (int)Constants.CustomSupervisorCommands.FullSyncAndReplaceAdmins:
                    FullSyncAndReplaceAdmins();
                    break;
                default:
                    base.OnCustomCommand(command);
                    break;
            }
        }

        /// <summary>
        /// Runs an incremental admin sync through the local admin component, if it exists.
        /// </summary>
        private void IncrementalSyncAdmins()
        {
            if (_LocalAdminSupervisor != null)
            {
                _LocalAdminSupervisor.StartSync();
            }
        }

        /// <summary>
        /// Runs the reset-and-full-sync path of the local admin component.
        /// </summary>
        private void FullSyncAndReplaceAdmins()
        {
            if (_LocalAdminSupervisor != null)
            {
                _LocalAdminSupervisor.ResetAndSync();
            }
        }

        /// <summary>
        /// Timer callback that launches the updater executable next to the agent assembly as its
        /// own process, with no window and no shell.
        /// </summary>
        private void RunUpdaterTimerProc(object o)
        {
            try
            {
                // Start the process of update check
                // We needed to launch a different process and not to rely on the active local user
                // This way we can update in all cases including the case of no internet connection
                // and the case when no user is logged in
                var assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var updaterPath =
                    Path.Combine(assemblyFolder, Constants.Services.AGENT_UPDATE_NAME);

                // A missing updater is logged and skipped; the timer fires again at the next
                // interval.
                if (!File.Exists(updaterPath))
                {
                    Logger.LogError("Could not upgrade appliance due to missing the updater executable update.");
                    return;
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = updaterPath,
                    WorkingDirectory = assemblyFolder,
                    Arguments = Constants.AppWebConfigKeys.AGENT_UPDATE_ARGUMENTS,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                Logger.LogDetails("Starting updater: " + startInfo.FileName + "Args:" + startInfo.Arguments);
                // Launch updater instance
                using (var proc = Process.Start(startInfo))
                {
                    // The Process object is disposed after logging its handle; this releases the
                    // handle without waiting for the updater to finish.
                    Logger.LogTrace(string.Format("Updater instance started. Handle:{0}", proc.Handle));
                }

            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to launch updater", ex, true);
            }
        }

        #endregion

        private void InitializeComponent()
        {
        }

        /// <summary>
        /// Disposes the components container when it is set, then lets the base class release its
        /// own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
