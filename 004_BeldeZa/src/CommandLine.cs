using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;

internal sealed class CommandLine
{
    [DllImport("shell32.dll", SetLastError = true)]
    private static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);


    public static string GetSystemFilePath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), StringTable.gv(849647908));
    }

    /// <summary>
    /// Splits the command line using the shell's Windows quoting rules. The returned block must be
    /// released with LocalFree.
    /// </summary>
    private static List<string> WinSplit(string commandLine)
    {
        List<string> argv = new List<string>();

        IntPtr ptrToSplitArgs = IntPtr.Zero;
        try
        {
            int numberOfArgs;
            ptrToSplitArgs = CommandLineToArgvW(commandLine, out numberOfArgs);
            IntPtr ptrCurrentArg = ptrToSplitArgs;

            if (numberOfArgs > 0 && ptrToSplitArgs != IntPtr.Zero)
            {
                for (int i = 0; i < numberOfArgs; i++)
                {
                    // The block is an array of string pointers, so each step advances by
                    // IntPtr.Size.
                    string arg = Marshal.PtrToStringUni(Marshal.ReadIntPtr(ptrCurrentArg));
                    argv.Add(arg);
                    ptrCurrentArg += IntPtr.Size;
                }
            }
        }
        finally
        {
            if (ptrToSplitArgs != IntPtr.Zero)
                LocalFree(ptrToSplitArgs);
        }

        return argv;
    }

    private static bool ContainsSpaceOrDoubleQuote(string arg)
    {
        return (arg.IndexOf(' ') != -1) || (arg.IndexOf('"') != -1);
    }

    private static bool IsTaskHostPath(string programfile)
    {
        // Case-insensitive match against a file in the system directory.
        if (0 == String.Compare(programfile, GetSystemFilePath(), true))
            return true;

        return false;
    }

    private static bool IsCredProAgentPath(string programfile)
    {
        string agentPath = Assembly.GetExecutingAssembly().Location;
        if (0 == String.Compare(programfile, agentPath, true))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Splits the given command line into the program file path and its command line arguments, taking double quotes into account.
    /// </summary>
    /// <param name="cmdline">Required, the command line to be split.</param>
    /// <param name="bTesting">Required, set to true if this is just a test run form the CLI</param>
    /// <param name="programfile">Output, the program file only.</param>
    /// <param name="user">Output, the user option, if one was specified.</param>
    /// <param name="arguments">Output, the remaining command line arguments, if any.</param>
    /// <returns>
    /// Returns true if we have extracted a user from the last known argument in the
    /// arguments string, false otherwise.
    /// </returns>
    public static bool ParseCommandLine(string cmdline, bool bTesting, out string programfile, out string user, out string arguments)
    {
        programfile = null;
        user = null;
        arguments = null;

        List<string> args = WinSplit(cmdline);

        // An empty command line leaves programfile null and args empty, and arguments becomes an
        // empty string.
        if (args.Count > 0)
        {
            programfile = args.First();
            args.RemoveAt(0);
        }

        // ok, we have our with custom credentials
        if (IsTaskHostPath(programfile) || (bTesting && IsCredProAgentPath(programfile)))
        {
            int i;
            for (i = 0; i < args.Count; i++)
            {
                string arg = args[i];

                // The option is taken only when a value follows it. A trailing option stays in the
                // arguments.
                if (i + 1 < args.Count)
                {
                    // The first spelling matches case-insensitively, the second case-sensitively.
                    if ((string.Compare(arg, StringTable.gv(849647894), true) == 0)
                        || (string.Compare(arg, StringTable.gv(849647903), false) == 0))
                    {
                        user = args[i + 1];
                        // Both the option and its value are removed from the remaining arguments.
                        args.RemoveRange(i, 2);
                    }
                }
            }
        }

        var splitArguments = new StringBuilder();
        foreach (string a in args)
        {
            if (splitArguments.Length != 0)
                splitArguments.Append(' ');
            // Arguments containing a space or double quote are wrapped in the table's quote
            // string. All are joined with single spaces.
            if (ContainsSpaceOrDoubleQuote(a))
                splitArguments.Append(StringTable.gv(849647872) + a + StringTable.gv(849647872));
            else
                splitArguments.Append(a);
        }

        arguments = splitArguments.ToString();

        // True only when a non-empty user value was found.
        return !string.IsNullOrEmpty(user);
    }
}
