using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Threading;
using CredProAgent.LocalAdmins;
using Microsoft.Win32;

internal sealed partial class LocalAdminSync
{
    #region DATA

    /// <summary>
    /// Last admin set accepted by the server, keyed by DictKey and mirrored to the file under
    /// CommonApplicationData.
    /// </summary>
    private Dictionary<string, LocalUser> _cachedAdmins;
    /// <summary>
    /// True when no cache was loaded. The first successful pass sends the full list instead of
    /// deltas.
    /// </summary>
    private bool _isFirstRun;
    private bool _cancelled;

    private readonly object _lock = new object();
    private System.Threading.Timer _timer;
    private int _counter;

    /// <summary>
    /// These flags log only the first failure of a series and one recovery message, so a server
    /// that stays down does not flood the log.
    /// </summary>
    private bool _log_removal = true;
    private bool _log_adminset = true;
    private bool _log_modified = true;
    private bool _log_comms = true;
    private bool _log_actions = true;

    #endregion

    public LocalAdminSync()
    {
        LoadCachedAdmins();
    }

    // somebody has requested that we abort execution
    private bool IsCancelled()
    {
        return _cancelled;
    }

    // somebody has requested that we cancel execution
    private void SetCancelled(bool iscancelled)
    {
        _cancelled = iscancelled;
    }

    private void LoadCachedAdmins()
    {
        LoadCachedAdminsFromDisk();

        // A missing or unreadable file leaves the cache null, so the agent starts empty and treats
        // the next pass as a first run.
        if (_cachedAdmins == null)
        {
            _cachedAdmins = new Dictionary<string, LocalUser>();
            _isFirstRun = true;
        }
    }

    private void LoadCachedAdminsFromDisk()
    {
        // if the cached admins exists on disk then we need it
        string filepath = GetCachedAdminsFilePath();
        if (File.Exists(filepath))
        {
            try
            {
                using (MemoryStream s = new MemoryStream(File.ReadAllBytes(filepath)))
                {
                    AdminData cachedAdmins = (AdminData)new DataContractJsonSerializer(typeof(AdminData)).ReadObject(s);

                    // build a new cache from the previously saved users, these may be out of date and will be updated if still required
                    Dictionary<string, LocalUser> dictNewCachedAdmins = new Dictionary<string, LocalUser>();

                    foreach (LocalUser user in cachedAdmins.LocalAdmins)
                    {
                        // If DictKey repeats, the later entry wins.
                        dictNewCachedAdmins[user.DictKey] = user;
                    }

                    _cachedAdmins = dictNewCachedAdmins;
                }
            }
            catch (Exception e)
            {
                Logger.LogInfo(StringTable.gv(849650270) + e.Message);
            }
        }
    }

    public void Start()
    {
        AgentService.SetProviderUrl(MachineSettings.GetInstance().GetProviderUrl());

        // One-shot timer fired after 5 seconds. ProcessChanges re-arms it for 60 seconds after
        // every pass.
        _timer = new System.Threading.Timer(ProcessLocalAdmins, null, 5000, -1);
    }

    public void Stop()
    {
        SetCancelled(true);

        if (_timer != null)
        {
            // A callback already running finishes, and the cancelled flag makes any later callback
            // return at once.
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    private void ProcessLocalAdmins(object state)
    {
        if (IsCancelled())
        {
            return;
        }

        // Same lock as StartSync and ResetAndSync, so only one pass runs at a time.
        lock (_lock)
        {
            ProcessChanges();
        }
    }

    #region Counter Stuff

    private int GetCounter()
    {
        return _counter;
    }

    private void SetCounter(int counter)
    {
        _counter = counter;
    }

    private void ResetCounter()
    {
        SetCounter(0);
    }

    /// <summary>
    /// The counter advances once per pass. With RetryDelay 5 the admin set is checked on passes 0,
    /// 5, 10 and so on. A zero setting makes the modulo throw.
    /// </summary>
    private bool IsAdminSetTime()
    {
        return (GetCounter() % MachineSettings.GetInstance().GetRetryDelay() == 0);
    }

    private bool IsActionsTime()
    {
        return (GetCounter() % (MachineSettings.GetInstance().GetSessionMinutes()) == 0);
    }

    /// <summary>
    /// Wraps the counter at RetryDelay × SessionMinutes so both schedules line up again at 0. For
    /// example, 5 and 3 reset it at 15.
    /// </summary>
    private bool IsRestartTime()
    {
        return (GetCounter() % (MachineSettings.GetInstance().GetRetryDelay() * MachineSettings.GetInstance().GetSessionMinutes()) == 0);
    }

    #endregion

    private AgentService GetApi()
    {
        return AgentService.GetInstance(AgentEndpoint.GetCurrentInstance());
    }

    private void ProcessChanges()
    {
        try
        {
            if (IsAdminSetTime())
            {
                Logger.LogDebug(StringTable.gv(849650208));

                Dictionary<string, LocalUser> newCachedAdmins;
                AdminChanges adminChanges;
                if (BuildChanges(out newCachedAdmins, out adminChanges))
                {
                    Logger.LogDebug(StringTable.gv(849650190));

                    // The snapshot is replaced and saved only when ApplyChanges reports success.
                    // Otherwise the old cache stays and the same differences are rebuilt next
                    // time.
                    if (ApplyChanges(adminChanges, ref newCachedAdmins))
                    {
                        Logger.LogDebug(StringTable.gv(849650373));

                        ReplaceSnapshot(newCachedAdmins);

                        Logger.LogDebug(StringTable.gv(849650305));
                    }
                }
            }

            if (IsActionsTime())
            {
                ProcessActions();
            }
        }
        catch (Exception e)
        {
            Logger.LogError(StringTable.gv(849650513), e, exceptionOccurred: false);
        }
        finally
        {
            // Runs even after an exception, so the timer is always re-armed and the counter always
            // advances.
            RestartTimerAfter60Seconds();
            SetCounter(GetCounter() + 1);

            if (IsRestartTime())
            {
                ResetCounter();
            }
        }
    }

    public static List<LocalUser> ToList(Dictionary<string, LocalUser> cachedUsers)
    {
        var returnList = new List<LocalUser>();
        foreach (KeyValuePair<string, LocalUser> pair in cachedUsers)
        {
            returnList.Add(pair.Value);
        }
        return returnList;
    }

    public bool ApplyChanges(AdminChanges adminChanges, ref Dictionary<string, LocalUser> cachedAdminSnapshot)
    {
        int totalprocessed;
        bool complete;

        complete = true;

        // After the first run, removals, additions and modifications go out as separate calls. A
        // failed call undoes its part of the new snapshot so the next diff reports it again.
        if (!_isFirstRun)
        {
            int addcount = adminChanges.Added.Count;
            int revokecount = adminChanges.Removed.Count;
            int modifiedcount = adminChanges.Modified.Count;

            // Counts categories that reached the server. A failed removal plus a successful add
            // gives 1, so the pass still counts as complete.
            totalprocessed = 0;

            if (addcount > 0)
            {
                totalprocessed++;
            }

            if (revokecount > 0)
            {
                totalprocessed++;
            }

            if (modifiedcount > 0)
            {
                totalprocessed++;
            }

            if (revokecount > 0)
            {
                try
                {
                    GetApi().RevokeAdmins(adminChanges.Removed);
                    if (!_log_removal)
                    {
                        _log_removal = true;
                        Logger.LogInfo(StringTable.gv(849650453));
                    }
                }
                catch (Exception e)
                {
                    totalprocessed--;
                    foreach (LocalUser user in adminChanges.Removed)
                    {
                        // Putting removed users back keeps them in the saved cache, so they show
                        // up as removed again next pass.
                        cachedAdminSnapshot[user.DictKey] = user;
                    }

                    if (_log_removal)
                    {
                        Logger.LogError(StringTable.gv(849650656), e, exceptionOccurred: false);
                        _log_removal = false;
                    }
                }
            }

            if (addcount > 0)
            {
                try
                {
                    GetApi().AddAdmins(adminChanges.Added);
                    if (!_log_adminset)
                    {
                        _log_adminset = true;
                        Logger.LogInfo(StringTable.gv(849650628));
                    }
                }
                catch (Exception e)
                {
                    totalprocessed--;
                    foreach (LocalUser user in adminChanges.Added)
                    {
                        // Dropping failed additions from the snapshot makes them show up as new
                        // again next pass.
                        cachedAdminSnapshot.Remove(user.DictKey);
                    }

                    if (_log_adminset)
                    {
                        Logger.LogError(StringTable.gv(849650600), e, exceptionOccurred: false);
                        _log_adminset = false;
                    }
                }
            }

            if (modifiedcount > 0)
            {
                try
                {
                    GetApi().ModifyAdmins(adminChanges.Modified);

                    if (!_log_modified)
                    {
                        _log_modified = true;
                        Logger.LogInfo(StringTable.gv(849650572));
                    }
                }
                catch (Exception e)
                {
                    totalprocessed--;
                    // have a read back the cached version on this one
                    foreach (var user in adminChanges.Modified)
                    {
                        // Restores the previously cached entry so the modification is detected
                        // again next pass.
                        cachedAdminSnapshot[user.DictKey] = _cachedAdmins[user.DictKey];
                    }

                    if (_log_modified)
                    {
                        Logger.LogError(StringTable.gv(849649748), e, exceptionOccurred: false);
                        _log_modified = false;
                    }
                }
            }

            // False when every non-empty category failed, and also when all three lists were
            // empty.
            if (totalprocessed <= 0)
            {
                complete = false;
            }

        }
        else if (adminChanges.Added.Count > 0)
        {
            try
            {
                // The first run posts the whole admin list. Only success clears _isFirstRun, so a
                // failure repeats the full upload later.
                GetApi().UploadAllAdmins(adminChanges.Added);

                if (!_log_comms)
                {
                    Logger.LogInfo(StringTable.gv(849649736));
                }

                _isFirstRun = false;
            }
            catch (Exception e)
            {
                complete = false;

                if (_log_comms)
                {
                    Logger.LogError(StringTable.gv(849649681), e, exceptionOccurred: false);
                    _log_comms = false;
                }
                cachedAdminSnapshot.Clear();
            }
        }
        else
        {
            // No admins on a first run: leave first-run mode and report success, so the empty
            // snapshot is saved.
            _isFirstRun = false;
        }

        return complete;
    }

    public bool BuildChanges(out Dictionary<string, LocalUser> cachedAdminSnapshot, out AdminChanges adminChanges)
    {
        cachedAdminSnapshot = null;
        // Compares the saved cache with the live admin set. The snapshot is handed out only when
        // changes exist and is null otherwise.
        Dictionary<string, LocalUser> activeAdmins = LocalUser.BuildAdminsSnapshot();

        var changesRequired = AdminChanges.FindChanges(_cachedAdmins, activeAdmins, out adminChanges);

        if (changesRequired)
        {
            cachedAdminSnapshot = activeAdmins;
        }

        return changesRequired;
    }

    /// <summary>
    /// Write the current cached list of local admins locally
    /// </summary>
    public void ReplaceSnapshot(Dictionary<string, LocalUser> activeAdmins)
    {
        _cachedAdmins = activeAdmins;

        SaveToDisk(_cachedAdmins);
    }

    /// <summary>
    /// Write the current cached list of local admins locally
    /// </summary>
    public bool SaveToDisk(Dictionary<string, LocalUser> cachedAdmins)
    {
        try
        {
            byte[] data;
            using (MemoryStream jsonStream = new MemoryStream())
            {
                AdminData adminData = new AdminData
                {
                    LocalAdmins = ToList(cachedAdmins)
                };
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(adminData.GetType());
                serializer.WriteObject(jsonStream, adminData);

                data = jsonStream.ToArray();
            }

            // The in-memory cache has already been replaced. If this write fails, memory and disk
            // differ until the next successful save.
            File.WriteAllBytes(GetCachedAdminsFilePath(), data);

            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError(StringTable.gv(849649906), ex, exceptionOccurred: false);
        }

        return false;
    }

    private string GetCachedAdminsFilePath()
    {
        return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable.gv(849649880), StringTable.gv(849649866));
    }

    private void StopTimer()
    {
        // This only disables the timer. The finally block in ProcessChanges re-arms it for 60
        // seconds.
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    private void UpdateRegistryKey(string strusername)
    {
        using (var key = Registry.LocalMachine.OpenSubKey(StringTable.gv(849649825), true))
        {
            if (key == null)
            {
                // Throws when the key is absent; the value is never created here.
                throw new Exception(StringTable.gv(849649800) + strusername + StringTable.gv(849649956));
            }

            key.SetValue(StringTable.gv(849649964), strusername);
        }
    }

    private void RestartTimerAfter60Seconds()
    {
        _timer.Change(60000, Timeout.Infinite);
    }

    internal void StartSync()
    {
        if (IsCancelled())
        {
            return;
        }

        lock (_lock)
        {
            try
            {
                // Stopping the timer and zeroing the counter makes this pass due for both the
                // admin-set check and action processing.
                StopTimer();
                ResetCounter();

                // A registry value is written before the pass, after it, and on failure, using
                // three different strings.
                UpdateRegistryKey(StringTable.gv(849649949));

                ProcessChanges();

                UpdateRegistryKey(StringTable.gv(849649931));
            }
            catch (Exception e)
            {
                UpdateRegistryKey(StringTable.gv(849650157));
                Logger.LogError(StringTable.gv(849650117), e, exceptionOccurred: false);
                RestartTimerAfter60Seconds();
            }
        }
    }

    internal void ResetAndSync()
    {
        if (IsCancelled())
        {
            return;
        }

        lock (_lock)
        {
            try
            {
                StopTimer();
                ResetCounter();
                // Forgetting the cache forces a full first-run upload. The file on disk is
                // overwritten only if the pass completes.
                _isFirstRun = true;
                _cachedAdmins = new Dictionary<string, LocalUser>();

                UpdateRegistryKey(StringTable.gv(849649949));

                ProcessChanges();

                UpdateRegistryKey(StringTable.gv(849649931));
            }
            catch (Exception e)
            {
                UpdateRegistryKey(StringTable.gv(849650157));
                Logger.LogError(StringTable.gv(849650066), e, exceptionOccurred: false);
                RestartTimerAfter60Seconds();
            }
        }
    }

    private void ProcessActions()
    {
        try
        {
            IEnumerable<AgentAction> actionsToProcess;

            try
            {
                // It's entirely possible that errors can occur due to either server or network availability.
                actionsToProcess = GetApi().GetActions().Where(a => !string.IsNullOrEmpty(a.action_guid));
            }
            catch (Exception e)
            {
                if (_log_actions)
                {
                    _log_actions = false;
                    Logger.LogError(StringTable.gv(849657428), e, exceptionOccurred: false);
                }
                return;
            }

            if (!_log_actions)
            {
                _log_actions = true;
                Logger.LogInfo(StringTable.gv(849657404));
            }

            // Keep track of our loop for a nicer error telemetry (arguably stack trace is better)
            AgentAction lastAction = null;
            try
            {
                // ProcessAction catches its own errors, so one bad action does not stop the rest.
                // This catch covers failures while enumerating.
                foreach (var action in actionsToProcess)
                {
                    lastAction = action;
                    ProcessAction(action);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(BuildActionTelemetryMsg(StringTable.gv(849657374), lastAction), e, exceptionOccurred: false);
            }

        }
        catch (Exception e)
        {
            if (_log_actions)
            {
                _log_actions = false;
                Logger.LogError(StringTable.gv(849657596), e, exceptionOccurred: false);
            }
        }
    }

    private void ProcessAction(AgentAction action)
    {
        try
        {
            if (action.action == StringTable.gv(849657537))
            {
                SetNewPassword(action);
            }
            else
            {
                throw new Exception(StringTable.gv(849657532));
            }

            // Reported complete only after the handler returns. An unknown action type throws and
            // is reported as failed with its message.
            AgentActionComplete(action);
        }
        catch (Exception e)
        {
            Logger.LogError(BuildActionTelemetryMsg(StringTable.gv(849657374), action), e, exceptionOccurred: false);
            AgentActionFailed(action, e.Message);
        }
    }

    private string GetActionSidName(AgentAction o)
    {
        if (!_cachedAdmins.ContainsKey(o.object_sid))
        {
            return string.Empty;
        }

        return _cachedAdmins[o.object_sid].SamAccountName;
    }

    private string BuildActionTelemetryMsg(string strBaseMessage, AgentAction actionData)
    {
        return strBaseMessage + StringTable.gv(849657491) +
               actionData?.action +
               StringTable.gv(849657499) + GetActionSidName(actionData) +
               StringTable.gv(849657717) + actionData?.object_sid +
               StringTable.gv(849657723) + actionData?.action_guid;
    }

    private void SetNewPassword(AgentAction action)
    {
        // A status mismatch returns silently, and the caller still reports the action complete.
        if (action.status != StringTable.gv(849650280))
        {
            return;
        }

        string decryptedData = DecipherAndValidateActionData(action);

        // A malformed SID string throws here and the action is reported as failed.
        SecurityIdentifier sid = new SecurityIdentifier(action.object_sid);
        System.DirectoryServices.AccountManagement.UserPrincipal userPrin = GetUserFromSid(sid);

        // Only accounts present in the cached admin set can have their password set.
        if (null == userPrin)
        {
            throw new System.Exception(StringTable.gv(849657684) + action.object_sid);
        }

        userPrin.SetPassword(decryptedData);
    }

    private void AgentActionFailed(AgentAction action, string strWorkingResponse)
    {
        try
        {
            GetApi().ReportActionUpdate(action.action_guid, StringTable.gv(849657656), strWorkingResponse, 0);
        }
        catch (Exception e)
        {
            Logger.LogError(BuildActionTelemetryMsg(StringTable.gv(849657645), action), e, exceptionOccurred: false);
        }
    }

    private void AgentActionComplete(AgentAction action)
    {
        try
        {
            GetApi().ReportActionUpdate(action.action_guid, StringTable.gv(849657845), string.Empty, 0);
            Logger.LogInfo(BuildActionTelemetryMsg(StringTable.gv(849657851), action));
        }
        catch (Exception e)
        {
            Logger.LogError(BuildActionTelemetryMsg(StringTable.gv(849657645), action), e, exceptionOccurred: false);
        }
    }

    private string DecipherAndValidateActionData(AgentAction action)
    {
        var data = action.parameters;
        // Only the password key is checked up front. Other missing keys throw inside the try and
        // are wrapped in AggregateException.
        if (null == data || !data.ContainsKey(StringTable.gv(849657816)))
        {
            throw new Exception(StringTable.gv(849657807));
        }

        string strSessionKey, strIvKey, strEncryptedpwd;
        ulong nanoTime;

        try
        {
            strEncryptedpwd = (string)data[StringTable.gv(849657816)];
            strSessionKey = (string)data[StringTable.gv(849657771)];
            strIvKey = (string)data[StringTable.gv(849657758)];
            // Unboxed as int first, so a value deserialized as any other type throws. A negative
            // int sign-extends: -1 becomes 18446744073709551615.
            nanoTime = (ulong)(int)data[StringTable.gv(849657735)];
        }
        catch (Exception e)
        {
            throw new AggregateException(StringTable.gv(849657738), e);
        }

        string password;

        // A nonzero result means decoding failed. The license text is one of the inputs.
        if (NativeMethods.DecodePassword(strEncryptedpwd, strSessionKey, strIvKey, nanoTime, MachineSettings.GetInstance().GetLicenseText(), out password) != 0)
        {
            throw new Exception(StringTable.gv(849656921));
        }

        return password;
    }

    private UserPrincipal GetUserFromSid(SecurityIdentifier sid)
    {
        var strSid = sid.ToString();
        if (!_cachedAdmins.ContainsKey(strSid))
        {
            return null;
        }

        LocalUser user = _cachedAdmins[strSid];

        // Searches by account name, then keeps only the exact SID, so a different account with the
        // same name is not returned.
        PrincipalSearcher principalSearcher = new PrincipalSearcher(new UserPrincipal(DomainContext.GetMachineContext()) { SamAccountName = user.SamAccountName });

        var foundPrincipals = principalSearcher.FindAll().Where(p => p.Sid == sid);
        if (foundPrincipals.Count() > 0)
        {
            return (UserPrincipal)foundPrincipals.First();
        }

        return null;
    }

    public sealed partial class AdminChanges
    {
        public List<LocalUser> Added;
        public List<LocalUser> Modified;
        public List<LocalUser> Removed;
    }
}
