using System;
using System.Runtime.InteropServices;
using System.Security;

//-------------------------------------------------------------------
// Managed API wrapper that calls our stuff in the CredProAgentHelper.
//-------------------------------------------------------------------
sealed class CredProNative
{
    //CredProAgentHelper.dll
    [DllImport("CredProAgentHelper.dll", CharSet = CharSet.Unicode)]
    public static extern int KillProcess(uint process_id, string guid);
    [DllImport("CredProAgentHelper.dll", CharSet = CharSet.Unicode)]
    public static extern int GetUACBlockPathAndUser([MarshalAs(UnmanagedType.LPArray)]  byte[] token, uint proc_id,
        [MarshalAs(UnmanagedType.BStr)] out string user, [MarshalAs(UnmanagedType.BStr)] out string procPath,
        out uint elapsedTimeForUAC, out uint totaltimeCovered, [MarshalAs(UnmanagedType.BStr)] out string command);
    [DllImport("CredProAgentHelper.dll", CharSet = CharSet.Unicode, EntryPoint = "LaunchProcessUnderUserSession")]
    public static extern int LaunchProcessUnderUserSession(string binary, string binaryFolder, string arguments, out uint process_id, [MarshalAs(UnmanagedType.BStr)] out string error_message);
    [DllImport("CredProAgentHelper.dll", CharSet = CharSet.Ansi)]
    public static extern int DecodePassword(string b64Data, string b64Salt, string keyid,
        UInt64 size, string who, [MarshalAs(UnmanagedType.BStr)] out string decoded);
    [DllImport("CredProAgentHelper.dll", CharSet = CharSet.Unicode)]
    public static extern int LookupAzureEmail([MarshalAs(UnmanagedType.LPWStr)] string user_id, [MarshalAs(UnmanagedType.BStr)] out string email);
    [DllImport("CredProAgentHelper.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWorkgroupAndDomain(
        [MarshalAs(UnmanagedType.BStr)] out string azureTenant,
        [MarshalAs(UnmanagedType.BStr)] out string domainControllerFqdn);
    [DllImport("CredProAgentHelper.dll", CharSet = CharSet.Unicode, EntryPoint = "LaunchProcessAsUser")]
    public static extern int LaunchProcessAsUser(string binary, string binaryFolder, string arguments, out uint process_id, [MarshalAs(UnmanagedType.BStr)] out string error_message);
    [DllImport("CredProAgentHelper.dll", CharSet = CharSet.Ansi)]
    internal static extern void EncryptData([MarshalAs(UnmanagedType.LPWStr)] string guid, string vault_path, string data, int data_length, string who, [MarshalAs(UnmanagedType.BStr)] out string encrypted_data);
}
