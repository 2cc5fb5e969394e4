using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;

/// <summary>
/// The account store of this machine.
/// </summary>
internal static class DomainContext
{
    public static PrincipalContext GetMachineContext()
    {
        return new PrincipalContext(ContextType.Machine);
    }
}

/// <summary>
/// Finds the user of a logon session: the owner of the first process in it. On Unix a session is
/// the kernel's session id, read with each process's owner from /proc and /etc/passwd.
/// </summary>
internal sealed class AccountResolver
{
    private readonly int _session;

    private AccountResolver(int session)
    {
        _session = session;
    }

    public static AccountResolver ForSession(int session)
    {
        return new AccountResolver(session);
    }

    /// <summary>
    /// The user name, or null when no process of the session is found.
    /// </summary>
    public string GetUserName()
    {
        var names = new Dictionary<string, string>();
        foreach (string line in File.ReadAllLines("/etc/passwd"))
        {
            string[] fields = line.Split(':');
            if (fields.Length > 2 && !names.ContainsKey(fields[2]))
                names[fields[2]] = fields[0];
        }

        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(dir), out pid))
                continue;
            try
            {
                // Fields after the command's closing parenthesis: state, ppid, pgrp, session.
                string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                if (int.Parse(fields[3]) != _session)
                    continue;

                foreach (string line in File.ReadAllLines(Path.Combine(dir, "status")))
                {
                    if (line.StartsWith("Uid:"))
                    {
                        string uid = line.Split(new[] { '\t', ' ' }, System.StringSplitOptions.RemoveEmptyEntries)[1];
                        string name;
                        return names.TryGetValue(uid, out name) ? name : uid;
                    }
                }
            }
            catch (IOException)
            {
                // The process ended while it was read.
            }
        }
        return null;
    }
}
