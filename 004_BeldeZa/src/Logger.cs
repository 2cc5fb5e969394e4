using System;
using System.Diagnostics;

/// <summary>
/// The service's log: entries go to the event log under the service's source (under Mono, set
/// MONO_EVENTLOG_TYPE=local:&lt;folder&gt; to keep it in files). Errors are always written,
/// warnings from level 1, information from 2, debug from 3, details from 4 and traces from 5.
/// </summary>
internal static class Logger
{
    public static readonly string EventSourceName = BeldeZa.LoginAgent.Constants.Services.AGENT_SERVICE_NAME;

    private static int _debugLevel = 2;

    public static void SetDebugLevel(int level)
    {
        _debugLevel = level;
    }

    public static int GetDebugLevel()
    {
        return _debugLevel;
    }

    public static void LogError(string message)
    {
        Write(message, EventLogEntryType.Error);
    }

    public static void LogError(string message, Exception ex)
    {
        LogError(message, ex, true);
    }

    /// <summary>
    /// With exceptionOccurred the entry carries the exception's full text and stack; without it,
    /// only its message.
    /// </summary>
    public static void LogError(string message, Exception ex, bool exceptionOccurred)
    {
        string detail = ex == null ? string.Empty : Environment.NewLine + (exceptionOccurred ? ex.ToString() : ex.Message);
        Write(message + detail, EventLogEntryType.Error);
    }

    public static void LogWarning(string message)
    {
        if (_debugLevel >= 1) Write(message, EventLogEntryType.Warning);
    }

    public static void LogInfo(string message)
    {
        if (_debugLevel >= 2) Write(message, EventLogEntryType.Information);
    }

    public static void LogDebug(string message)
    {
        if (_debugLevel >= 3) Write(message, EventLogEntryType.Information);
    }

    public static void LogDetails(string message)
    {
        if (_debugLevel >= 4) Write(message, EventLogEntryType.Information);
    }

    public static void LogTrace(string message)
    {
        if (_debugLevel >= 5) Write(message, EventLogEntryType.Information);
    }

    private static void Write(string message, EventLogEntryType type)
    {
        try
        {
            EventLog.WriteEntry(EventSourceName, message, type);
        }
        catch
        {
            // A log that cannot be written must not stop the service.
        }
    }
}
