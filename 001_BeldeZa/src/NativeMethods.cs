/*
 * Declares P/Invoke entry points into crypt32 and msi. No managed wrappers exist here, so callers
 * pass raw Win32 flags themselves and handle the outputs and handles that come back.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

#pragma warning disable 1591

/// <summary>
/// Native methods for file signature and version queries.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// SetLastError lets callers read the Win32 error through Marshal.GetLastWin32Error after a
    /// false return. The ref IntPtr outputs receive native handles for the certificate store,
    /// message and context, which the caller then owns.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptQueryObject(
        Int32 dwObjectType,
        [MarshalAs(UnmanagedType.LPWStr)] String pvObject,
        Int32 dwExpectedContentTypeFlags,
        Int32 dwExpectedFormatTypeFlags,
        Int32 dwFlags,
        ref Int32 pdwMsgAndCertEncodingType,
        ref Int32 pdwContentType,
        ref Int32 pdwFormatType,
        ref IntPtr phCertStore,
        ref IntPtr phMsg,
        ref IntPtr ppvContext
        );

    /// <summary>
    /// This returns a Win32 error code instead of a bool. The ref counts pass buffer capacities in
    /// characters and come back updated, so each StringBuilder must be sized before the call.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Auto)]
    public static extern int MsiGetFileVersion(
        String szFilePath,
        StringBuilder lpVersionBuf,
        ref Int32 pcchVersionBuf,
        StringBuilder lpLangBuf,
        ref Int32 pcchLangBuf);
}
