using System;
using System.Runtime.InteropServices;

internal enum ServiceState
{
    SERVICE_STOPPED = 1,
    SERVICE_START_PENDING = 2,
    SERVICE_STOP_PENDING = 3,
    SERVICE_RUNNING = 4
}

/// <summary>
/// SERVICE_STATUS as the service control manager takes it.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ServiceStatusBlock
{
    public int dwServiceType;
    public ServiceState dwCurrentState;
    public int dwControlsAccepted;
    public int dwWin32ExitCode;
    public int dwServiceSpecificExitCode;
    public int dwCheckPoint;
    public int dwWaitHint;
}

/// <summary>
/// Reports the service's state to the service control manager. Where there is none (a start
/// outside it, or Mono on Unix) the state is only recorded.
/// </summary>
internal static class ServiceStatusSetter
{
    [DllImport("advapi32.dll", EntryPoint = "SetServiceStatus", SetLastError = true)]
    private static extern bool NativeSetServiceStatus(IntPtr handle, ref ServiceStatusBlock status);

    public static ServiceState LastState { get; private set; }

    public static bool SetServiceStatus(IntPtr handle, ref ServiceStatusBlock status)
    {
        LastState = status.dwCurrentState;
        if (handle == IntPtr.Zero || Environment.OSVersion.Platform == PlatformID.Unix)
            return true;
        return NativeSetServiceStatus(handle, ref status);
    }
}
