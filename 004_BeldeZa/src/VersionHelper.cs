using System;
using System.Diagnostics;

internal sealed class VersionHelper
{
    public VersionHelper()
    {
    }

    private static FileVersionInfo _fileVersionInfo = null;
    private static object _versionPadlock = new object();
    private static string _fullVersion = null;
    private static object _storedPadlock = new object();
    private static string _storedValue = null;

    /// <summary>
    /// Reads the version info of the assembly that defines System.String, not this agent's. Cached
    /// after the first call.
    /// </summary>
    public static FileVersionInfo GetFileVersionInfo()
    {
        if(_fileVersionInfo != null)
            return _fileVersionInfo;

        lock(_versionPadlock)
        {
            if(_fileVersionInfo == null)
                _fileVersionInfo = FileVersionInfo.GetVersionInfo(new Uri(typeof(string).Assembly.CodeBase).LocalPath);
        }
        return _fileVersionInfo;
    }

    /// <summary>
    /// Shares _versionPadlock with GetFileVersionInfo, but calls it before taking the lock, so the
    /// locks never nest.
    /// </summary>
    public static string GetFullVersion()
    {
        if(_fullVersion != null)
            return _fullVersion;

        FileVersionInfo versionInfo = GetFileVersionInfo();
        lock(_versionPadlock)
        {
            if(_fullVersion == null)
                _fullVersion = versionInfo.ProductVersion + StringTable.Get(849650830) + versionInfo.FileVersion;
        }
        return _fullVersion;
    }

    /// <summary>
    /// Only a successful TryGetValue is cached. After a failure, every call retries under the lock.
    /// </summary>
    public static string GetStoredValue()
    {
        if(_storedValue != null)
            return _storedValue;

        lock(_storedPadlock)
        {
            string value;
            if(DeviceInfo.TryGetValue(out value))
                _storedValue = value;
        }
        return _storedValue;
    }

    public static bool IsRecentlyBooted()
    {
        // True for the first two minutes after boot (120000 ms).
        return SystemTimer.GetUptimeMilliseconds() < 120000ul;
    }
}
