using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Microsoft.Win32;


static class Program
{
    /// <summary>
    /// Holds the raw arguments so other code can read them after Main returns control to the form.
    /// </summary>
    public static string[] CommandLineArgs;

    [DllImport("kernel32.dll", EntryPoint = "GlobalLock", ExactSpelling = true, CharSet = CharSet.Auto)]
    internal static extern IntPtr GlobalLock(IntPtr handle);

    [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock", ExactSpelling = true, CharSet = CharSet.Auto)]
    internal static extern bool GlobalUnlock(IntPtr handle);

    [DllImport("kernel32.dll", EntryPoint = "GlobalSize", ExactSpelling = true, CharSet = CharSet.Auto)]
    internal static extern uint GlobalSize(IntPtr handle);

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        Program.CommandLineArgs = args;
        
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Runs before any branch so the approved and denied handlers log with the configured
        // verbosity and event source.
        CheckEventLogSource();
        
        // The switch is matched case-sensitively and needs exactly two arguments; any other
        // command line opens the prompt form instead.
        if (args.Length == 2 && String.Compare(args[0], "--beacon-approved", false) == 0)
        {
            _showApproved(args[1]);
        }
        else if (args.Length == 2 && String.Compare(args[0], "--beacon-denied", false) == 0)
        {
            _showDenied(args[1]);
        }
        else
        {
            Application.Run(new ElevationPromptForm());
        }

    }


    /// <summary>
    /// Retrieves and deletes registry value data as a binary serialized object.
    /// </summary>
    /// <param name="regKey">
    /// The queue record registry key. 
    /// </param>
    /// <returns>
    /// Returns the binary serialized object or null if the
    /// registry key does not exist. 
    /// </returns>
    private static byte[] _getQueueRecordRegistryData(string regKey)
    {
        byte[] output = null;

        // the Notifier reads the registry and deletes the record
        try
        {
            // A missing key makes writeKey null, and the resulting exception is caught below, so
            // the caller sees null just as for a missing value.
            using (RegistryKey writeKey = Registry.LocalMachine.OpenSubKey("QUEUE_REGISTRY_KEY", true))
            {
                output = writeKey.GetValue(regKey, null) as byte[];
                // The value is deleted right after reading, so a record can be consumed once only; a
                // second run with the same reference finds nothing. If only the delete fails, the data
                // already read is still returned.
                writeKey.DeleteValue(regKey, false);
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogErrorWithException("Failed to read the queue record from the registry", ex);
        }

        return output;
    }


    /// <summary>
    /// Show the Approved dialog.
    /// </summary>
    /// <param name="regKey">
    /// The record reference from the Event Details action 
    /// that invoked this process.
    /// </param>
    private static void _showApproved(string regKey)
    {
        byte[] queueRecord = _getQueueRecordRegistryData(regKey);
        if (queueRecord != null)
        {
            string path;
            uint rule;
            string elevateEventId;
            uint permanent;
            string user;

            // A return of 0 means the record was unpacked and the out values are filled; any other
            // value leaves them unusable.
            if(CredProNative.GetUACBlockPathAndUser(queueRecord, (uint)queueRecord.Length, out path, out elevateEventId, out rule, out permanent, out user) == 0)
            {
                AppLogger.LogIfInformation(String.Format("Showing approved dialog with path={0} rule={1} and elevate_event_id={2}", path, rule, elevateEventId));
                ElevationPromptForm.LaunchElevatedProcess(elevateEventId, path, user);
            }
            else
            {
                AppLogger.LogIfInformation(String.Format("Failed to unpackage approved status slice. RegKey: {0}, RecordLength {1}", regKey, queueRecord.Length));
            }
        }
        else
        {
            MessageBox.Show("Could not show approved dialog. Registry key not found " + regKey);
        }
    }


    /// <summary>
    /// Show the Denied dialog.
    /// </summary>
    /// <param name="regKey">
    /// The record reference from the Event Details action 
    /// that invoked this process.
    /// </param>
    private static void _showDenied(string regKey)
    {
        byte[] queueRecord = _getQueueRecordRegistryData(regKey);
        if (queueRecord == null)
        {
            MessageBox.Show("Could not show denied dialog. Registry key not found " + regKey);
            return;
        }

        // A return of 0 means the record was unpacked; anything else falls through to the failure
        // log below.
        if (CredProNative.GetUACBlockPathAndUser(queueRecord, (uint)queueRecord.Length, out string file, out string eventId, out uint rule, out uint permanent, out string user) == 0)
        {
            AppLogger.LogIfInformation(String.Format("Showing denied dialog with path={0}", file, rule, eventId));
            new AboutDialog(file, eventId) { Icon = LocalizedResources.GetAppIcon() }.ShowDialog();
            return;
        }

        AppLogger.LogIfInformation(String.Format("Failed to unpackage approved status slice. RegKey: {0}, RecordLength {1}", regKey, queueRecord.Length));
    }


    /// <summary>
    /// Reads the logging verbosity and enables event logging when the event source is registered.
    /// </summary>
    public static void CheckEventLogSource()
    {
        // OpenSubKey returns null when the key is absent; GetValue on it then throws and is
        // swallowed, keeping the default verbosity of 3.
        using (RegistryKey settingsKey = Registry.ClassesRoot.OpenSubKey("EVENT_LOG_SETTINGS_KEY"))
        {
            int verbosity = 3;
            try
            {
                // The cast throws if the value is not a DWORD, which also leaves the default of 3.
                verbosity = (int)settingsKey.GetValue("EVENT_LOG_VERBOSITY", 3);
            }
            catch
            {
            }

            bool sourceExists = false;
            try
            {
                // SourceExists can throw when the caller lacks rights to read the event logs; that
                // case counts as "source not registered".
                sourceExists = EventLog.SourceExists("EVENT_LOG_SOURCE");
            }
            catch
            {
            }

            if (sourceExists)
            {
                AppLogger.SetVerbosity(verbosity);
                AppLogger.EventSource = "EVENT_LOG_SOURCE";
                return;
            }

            // Without a registered source, logging is switched off entirely instead of writing to
            // an unknown source.
            AppLogger.SetVerbosity(0);
        }
    }

}
