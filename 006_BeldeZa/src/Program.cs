/*
 * Entry point. It parses the command line into a timeout in seconds and an optional host path,
 * both kept in static fields. The countdown window is shown only when the first argument parses as
 * a non-zero unsigned number.
 */
using System;

static class Program
{
    static string hostPath;
    static uint timeout;

    public static string GetHostPath()
    {
        return hostPath;
    }

    public static void SetHostPath(string value)
    {
        hostPath = value;
    }

    static uint GetTimeout()
    {
        return timeout;
    }

    static void SetTimeout(uint value)
    {
        timeout = value;
    }

    [STAThread]
    static void Main(string[] args)
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

        // With "600 host", the timeout becomes 600 and the window opens. With "abc" or no
        // arguments, ProcessArgs returns false. With "0", it returns true, but no window is shown.
        if (ProcessArgs(args))
        {
            if (GetTimeout() != 0)
            {
                System.Windows.Forms.Application.Run(new CountdownForm(GetTimeout()));
            }
        }
    }

    /// <summary>
    /// The optional second argument is stored as the host path, and any further arguments are ignored.
    /// </summary>
    static bool ProcessArgs(string[] args)
    {
        uint seconds;
        // A negative or non-numeric first argument fails to parse, so nothing is stored.
        if (args.Length >= 1 && uint.TryParse(args[0], out seconds))
        {
            SetTimeout(seconds);
            if (args.Length >= 2)
            {
                SetHostPath(args[1]);
            }
            return true;
        }

        return false;
    }
}
