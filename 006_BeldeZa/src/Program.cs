using System;

static class Program
{
    static string hostPathNameValue;
    static uint timeout;

    public static string GetStoredText()
    {
        return hostPathNameValue;
    }

    public static void SetStoredText(string value)
    {
        hostPathNameValue = value;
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

        // The window opens only when the first argument parses as a non-zero unsigned number.
        // Otherwise the process exits without showing anything.
        if (ProcessArgs(args))
        {
            if (GetTimeout() != 0)
            {
                System.Windows.Forms.Application.Run(new CountdownForm(GetTimeout()));
            }
        }
    }

    /// <summary>
    /// The optional second argument is stored as text, and any further arguments are ignored.
    /// </summary>
    static bool ProcessArgs(string[] args)
    {
        uint i;
        if (args.Length >= 1 && uint.TryParse(args[0], out i))
        {
            SetTimeout(i);
            if (args.Length >= 2)
            {
                SetStoredText(args[1]);
            }
            return true;
        }

        return false;
    }
}
