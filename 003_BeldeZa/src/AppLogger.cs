using System;
using System.Diagnostics;

//-------------------------------------------------------
// Helper class for the event log; logging is not exciting
// it can be added as a function here for consistency.
//-------------------------------------------------------
sealed class AppLogger : System.Diagnostics.EventLog
{
    // Contructors.
    private AppLogger() { }

    // Constants.
    public static string EventSource = StackGuard.GetString(500794080);

    // Members.
    private static readonly object m_LogLock = new object();
    private static int m_LogLevel = 3;
    private static int m_LogMessageLevel = 0;
    private static AppLogger m_MyLog = null;

    // Methods.
    public static int GetVerbosity() { return m_LogLevel; }
    public static void SetVerbosity(int level) { m_LogLevel = level; }
    public static int GetAuditLevel() { return m_LogMessageLevel; }
    public static void SetAuditLevel(int level) { m_LogMessageLevel = level; }
    public static void WriteEntryWithType(string msg, System.Diagnostics.EventLogEntryType type) { GetInstance().WriteEntry(msg, type); }
    public static void LogError(string msg) { WriteEntryWithType(StackGuard.GetString(500794007) + msg, System.Diagnostics.EventLogEntryType.Error); }
    public static void LogWarning(string msg) { WriteEntryWithType(StackGuard.GetString(500793985) + msg, System.Diagnostics.EventLogEntryType.Warning); }
    public static void LogInformation(string msg) { GetInstance().WriteEntry(StackGuard.GetString(500794033) + msg); }
    public static void LogTrace(string msg) { GetInstance().WriteEntry(StackGuard.GetString(500794028) + msg); }
    public static void LogVerbose(string msg) { GetInstance().WriteEntry(StackGuard.GetString(500793692) + msg); }
    public static void LogException(Exception ex)
    {
        if (GetVerbosity() >= 3)
        {
            if (GetVerbosity() >= 4) GetInstance().WriteEntry(StackGuard.GetString(500793678) + ex.StackTrace, EventLogEntryType.FailureAudit);
            string trace = FlattenedException.FormatMessage(ex.Message, ex);
            GetInstance().WriteEntry(trace);
        }
    }
    public static void LogErrorWithException(string msg, Exception ex) { LogErrorDetailed(msg, ex, true); }
    public static void LogErrorDetailed(string msg, Exception ex, bool write_remote)
    {
        if (GetVerbosity() >= 1)
        {
            LogError(msg);
            if (GetVerbosity() >= 3)
            {
                if (GetVerbosity() >= 4) GetInstance().WriteEntry(StackGuard.GetString(500793678) + ex.StackTrace, EventLogEntryType.FailureAudit);
                string trace = FlattenedException.FormatMessage(ex.Message, ex);
                GetInstance().WriteEntry(StackGuard.GetString(500793714) + trace);
            }
        }
    }
    public static void LogIfError(string msg) { if (GetVerbosity() >= 1) LogError(msg); }
    public static void LogIfWarning(string msg) { if (GetVerbosity() >= 2) LogWarning(msg); }
    public static void LogIfInformation(string msg) { if (GetVerbosity() >= 3) LogInformation(msg); }
    public static void LogIfTrace(string msg) { if (GetVerbosity() >= 4) LogTrace(msg); }
    public static void LogIfVerbose(string msg) { if (GetVerbosity() >= 6) LogVerbose(msg); }
    public static AppLogger GetInstance()
    {
        // Return the log instance if not null.
        if (m_MyLog != null) return m_MyLog;

        // Lock the thread.
        lock (m_LogLock)
        {
            // Boost the log until init is proper.
            if (m_MyLog == null) m_MyLog = new AppLogger() { Source = EventSource };

            // Boost the log.
            return m_MyLog;
        }
    }
}
