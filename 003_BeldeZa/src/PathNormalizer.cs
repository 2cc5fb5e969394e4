using System;
using System.Collections.Concurrent;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

//-----------------------
// My utility functions.
//-----------------------

//-------------------
// String utilities.
//-------------------
sealed class PathNormalizer
{
    // Public members.
    public static string NormalizeUrl(string baseUrl, string defaultUrl)
    {
        // Check if the base is empty.
        if (string.IsNullOrEmpty(baseUrl)) return defaultUrl;

        // Clean the URL.
        char[] delims = new char[] { '/', ' ' }; baseUrl = baseUrl.ToLower().Trim(delims);
        if (baseUrl.EndsWith(StackGuard.GetString(500797279))) return baseUrl; else return baseUrl + StackGuard.GetString(500797279);
    }
}
