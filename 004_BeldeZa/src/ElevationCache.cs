using System;
using System.Collections.Generic;

/// <summary>
/// Singleton keyed by session ID holding time-limited elevation grants. Every public entry point
/// returns early while IsFeatureEnabled is false.
/// </summary>
internal sealed class ElevationCache
{
    internal sealed class GrantEntry
    {
        internal DateTime ExpiresUtc;
        internal string Reason;
    }

    private static ElevationCache instance;
    private Dictionary<uint, GrantEntry> _cache = new Dictionary<uint, GrantEntry>();

    private ElevationCache()
    {

    }

    static ElevationCache()
    {
        instance = new ElevationCache();
    }

    public static ElevationCache GetInstance()
    {
        return instance;
    }

    public bool IsFeatureEnabled()
    {
        // The feature is on exactly when MachineSettings reports verbose.
        return MachineSettings.GetInstance().GetIsVerbose();
    }

    public bool TryGetGrant(uint sid, out GrantEntry cached)
    {
        cached = null;

        if (!IsFeatureEnabled())
            return false;

        if (_cache.TryGetValue(sid, out cached))
        {
            // Expired grants are removed only here, on lookup. Until a session is looked up or
            // overwritten, its stale entry stays in the dictionary.
            if (cached.ExpiresUtc > DateTime.UtcNow)
            {
                return true;
            }
            else
            {
                _cache.Remove(sid);
                return false;
            }
        }

        return false;
    }

    private void LogAudit(string strReason, BeldeZa.CredProAgent.AuditLog.Event.StatusType statusType)
    {
        // The task is discarded, so audit failures never reach the caller, and the write may
        // finish after this method returns.
        var _ = System.Threading.Tasks.Task.Run(() =>
        {
            return BeldeZa.CredProAgent.AuditLog.AuditLogger.GetInstance().Log(new BeldeZa.CredProAgent.AuditLog.Audit(strReason, statusType), new BeldeZa.CredProAgent.AuditLog.AuditConfiguration(MachineSettings.GetInstance().GetIsVerbose()));
        });
    }

    public bool UpdateGrant(uint ChosenSessionID, uint TimeInMinutes, string Reason, out string strError)
    {
        bool bResult;
        bResult = false;
        strError = null;

        if (!IsFeatureEnabled())
        {
            strError = StringTable.gv(849648388);

            return false;
        }

        string strMessage;

        GrantEntry cachedValue;
        _cache.TryGetValue(ChosenSessionID, out cachedValue);

        // Zero minutes means revoke. It succeeds even when the session had no grant.
        if (TimeInMinutes == 0)
        {
            if (cachedValue != null)
            {
                strMessage = String.Format(StringTable.gv(849648634), ChosenSessionID, cachedValue.Reason);
                Logger.LogInfo(strMessage);
                LogAudit(strMessage, BeldeZa.CredProAgent.AuditLog.Event.StatusType.Success);
                _cache.Remove(ChosenSessionID);
            }
            bResult = true;
        }
        else
        {
            string strUserName = AccountResolver.ForSession((int)ChosenSessionID).GetUserName();

            // If the session has no resolvable user, no grant is stored and false is returned with
            // strError set.
            if (String.IsNullOrEmpty(strUserName))
            {
                strError = String.Format(StringTable.gv(849648572), ChosenSessionID);
                Logger.LogError(strError);
            }
            else
            {
                // Need to know if we are already elevated
                uint uiTimeLeft = 0;
                // Read the remaining time before the entry is overwritten. A session that already
                // holds a live grant does not get the helper launched again. With no entry this
                // leaves 0.
                GetRemainingSeconds(ChosenSessionID, out uiTimeLeft);

                strMessage = String.Format(StringTable.gv(849648520), TimeInMinutes, ChosenSessionID, Reason);
                Logger.LogInfo(strMessage);
                LogAudit(strMessage, BeldeZa.CredProAgent.AuditLog.Event.StatusType.Success);
                // Replaces any existing grant, and the new expiry counts from now. For example, 10
                // minutes left plus a 5-minute request gives an expiry 5 minutes from now.
                _cache[ChosenSessionID] = new GrantEntry
                {
                    ExpiresUtc = DateTime.UtcNow.AddMinutes(TimeInMinutes),
                    Reason = Reason
                };
                bResult = true;

                if (uiTimeLeft == 0)
                {
                    string strCommandLine = String.Format(StringTable.gv(849647683), ChosenSessionID, Reason);

                    uint errorCode;
                    string strErrorDescription;

                    // The launch result is not checked. The grant is already stored and true is
                    // returned either way.
                    NativeMethods.LaunchProcessUnderUserSession(strUserName, GetHelperPath(), strCommandLine, out errorCode, out strErrorDescription);
                }
            }
        }

        return bResult;
    }

    public bool GetRemainingSeconds(uint ChosenSessionID, out uint TimeLeftInSeconds)
    {
        TimeLeftInSeconds = 0;

        try
        {
            if (!IsFeatureEnabled())
            {
                return false;
            }

            // Throws KeyNotFoundException when the session has no grant. The catch below turns
            // that into false with 0 seconds.
            double span = (_cache[ChosenSessionID].ExpiresUtc - DateTime.UtcNow).TotalSeconds;

            // Past or sub-second expiries report 0, and larger spans are truncated: 0.4 gives 0,
            // 90.7 gives 90.
            if (span < 1.0)
            {
                TimeLeftInSeconds = 0;
            }
            else
            {
                TimeLeftInSeconds = (uint)span;
            }
            return true;
        }
        catch
        {

        }

        return false;
    }

    public bool RedeemToken(byte[] token, out string Response)
    {
        Response = string.Empty;

        if (!IsFeatureEnabled())
        {
            Response = StringTable.gv(849648388);
            return false;
        }

        string strUser;
        string strPath;
        uint uiSessionId;
        uint uiProcessId;
        string strDetails;
        GrantEntry grant;

        // A nonzero return means the token could not be decoded into user, path and session.
        if (NativeMethods.GetUACBlockPathAndUser(token, (uint)token.Length, out strUser, out strPath, out uiSessionId, out uiProcessId, out strDetails) != 0)
        {
            Response = StringTable.gv(849647665);

            Logger.LogError(Response);
            return false;
        }

        // TryGetGrant also drops an expired grant for this session.
        if (!TryGetGrant(uiSessionId, out grant))
        {
            Response = StringTable.gv(849647616) + strPath + StringTable.gv(849647865);
            Logger.LogError(Response);
            return false;
        }

        string strAuditMessage = string.Format(StringTable.gv(849647836),
            uiSessionId, strPath, (grant != null) ? grant.Reason : null, strUser);

        Logger.LogInfo(strAuditMessage);
        LogAudit(strAuditMessage, BeldeZa.CredProAgent.AuditLog.Event.StatusType.Success);

        return EndUserElevationManager.LaunchRedeemedElevation(token, strPath, out Response);
    }

    private static string GetHelperPath()
    {
        System.IO.FileInfo fileInfo = new System.IO.FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);

        // The helper executable is expected in the same directory as this assembly.
        return System.IO.Path.Combine(fileInfo.DirectoryName, StringTable.gv(849647988));
    }
}
