using System.Runtime.InteropServices;

/// <summary>
/// P/Invoke entry points in the helper DLL. BStr out strings are copied into managed strings and
/// freed by the marshaler. The meaning of each int return value is defined by the DLL.
/// </summary>
internal sealed class NativeMethods
{
    [DllImport("CredProAgentHelper.dll", CharSet = CharSet.Unicode)]
    public static extern int LookupAzureEmail(
        [MarshalAs(UnmanagedType.LPWStr)]string username,
        [MarshalAs(UnmanagedType.BStr)]out string email
    );

    [DllImport("CredProAgentHelper.dll", CharSet = CharSet.Unicode)]
    public static extern int LaunchProcessUnderUserSession(string parameters, string application, string whichSession, out uint procId, [MarshalAs(UnmanagedType.BStr)]out string error);

    /// <summary>
    /// The array is passed as a pointer, so encUACBlockDataLen must equal its length.
    /// </summary>
    [DllImport("CredProAgentHelper.dll", CharSet = CharSet.Unicode)]
    public static extern int GetUACBlockPathAndUser([MarshalAs(UnmanagedType.LPArray)] byte[] encUACBlockData, uint encUACBlockDataLen, [MarshalAs(UnmanagedType.BStr)]out string UACPath, [MarshalAs(UnmanagedType.BStr)]out  string domainAccount, out uint sessionId, out uint domainJoined, [MarshalAs(UnmanagedType.BStr)]out string smartCardUser);

    [DllImport("CredProAgentHelper.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWorkgroupAndDomain([MarshalAs(UnmanagedType.BStr)]out string workgroup, [MarshalAs(UnmanagedType.BStr)]out string domain);

    [DllImport("CredProAgentHelper.dll", CharSet = CharSet.Unicode)]
    public static extern int LaunchProcessAsUser(string parameters, string application, string whichSession, out uint procId, [MarshalAs(UnmanagedType.BStr)]out string error);

    [DllImport("CredProAgentHelper.dll", CharSet = CharSet.Unicode)]
    public static extern int KillProcess(uint procId, string whichSession);

    /// <summary>
    /// CharSet.Ansi makes plain string parameters ANSI, so characters outside the code page can be
    /// lost. EncryptData overrides this for its first parameter with LPWStr.
    /// </summary>
    [DllImport("CredProAgentHelper.dll", CharSet = CharSet.Ansi)]
    public static extern int DecodePassword(
        string iv,
        string encrypted,
        string key,
        ulong length,
        string token,
        [MarshalAs(UnmanagedType.BStr)]out string clear
    );

    [DllImport("CredProAgentHelper.dll", CharSet = CharSet.Ansi)]
    internal static extern void EncryptData(
        [MarshalAs(UnmanagedType.LPWStr)]string encrypt,
        string iv,
        string key,
        int length,
        string token,
        [MarshalAs(UnmanagedType.BStr)]out string clear
        );
}
