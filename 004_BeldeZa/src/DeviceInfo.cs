using System;
using System.Security.Principal;

/// <summary>
/// Facts about this machine and the account the service runs as.
/// </summary>
internal static class DeviceInfo
{
    /// <summary>The SID of the account the service runs as, empty when it has none.</summary>
    public static string GetSystemCurrentUserSid()
    {
        try
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                return identity.User?.Value ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>The Active Directory domain this machine is joined to, empty when none.</summary>
    public static string GetAdDomain()
    {
        string workgroup, domain;
        return ReadWorkgroupAndDomain(out workgroup, out domain) ? domain ?? string.Empty : string.Empty;
    }

    /// <summary>The machine's workgroup or Azure AD tenant, from the native helper.</summary>
    public static bool TryGetValue(out string value)
    {
        string domain;
        return ReadWorkgroupAndDomain(out value, out domain) && !string.IsNullOrEmpty(value);
    }

    private static bool ReadWorkgroupAndDomain(out string workgroup, out string domain)
    {
        workgroup = domain = null;
        try
        {
            return NativeMethods.GetWorkgroupAndDomain(out workgroup, out domain) == 0;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
    }
}

internal static class SystemTimer
{
    /// <summary>Milliseconds since the system started (wraps after 49.7 days).</summary>
    public static ulong GetUptimeMilliseconds()
    {
        return unchecked((uint)Environment.TickCount);
    }
}
