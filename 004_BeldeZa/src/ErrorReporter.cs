using System;

/// <summary>
/// Reports exceptions that the service handles. The error-reporting service the product sends
/// them to (its Sharpbrake client) is not served here, so they go to the service's log.
/// </summary>
internal static class ErrorReporter
{
    public static void Report(Exception ex)
    {
        Logger.LogError(ex.GetType().Name, ex);
    }

    public static void Report(string message, Exception ex)
    {
        Logger.LogError(message, ex);
    }
}

// The service names the error-reporting client's namespace but calls none of its members; the
// package is not served here.
namespace Sharpbrake.Client
{
}
