using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

using Microsoft.Win32;

//----------------------------------------------------------------------
// Reads the request named by the second argument from the service's
// registry records (a JSON value named by the request's guid).
//----------------------------------------------------------------------
public sealed partial class ElevationPromptForm
{
    void LoadRequest()
    {
        BeldeZa.Beacon.ElevateStatus status;
        if (VerifyStatusGuid(StackGuard.GetString(500796859), out status)) m_Status = status;
    }

    static bool VerifyStatusGuid(string registryKey, out BeldeZa.Beacon.ElevateStatus status)
    {
        status = ReadRecord<BeldeZa.Beacon.ElevateStatus>(registryKey);
        return status != null;
    }

    static bool VerifyUacExpiredGuid(string registryKey, out BeldeZa.CredProAgent.UnsentEndUserElevation unsent)
    {
        unsent = ReadRecord<BeldeZa.CredProAgent.UnsentEndUserElevation>(registryKey);
        return unsent != null;
    }

    static T ReadRecord<T>(string registryKey) where T : class
    {
        if (Program.CommandLineArgs.Length < 2) return null;
        string guid = Program.CommandLineArgs[1].Trim();
        try
        {
            using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(registryKey))
            {
                string json = reg?.GetValue(guid) as string;
                if (string.IsNullOrEmpty(json)) { AppLogger.LogIfError(StackGuard.GetString(500795291) + guid); return null; }
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
                }
            }
        }
        catch (Exception err) { AppLogger.LogErrorWithException(StackGuard.GetString(500795291) + guid, err); return null; }
    }
}
