// Stand-in for System.DirectoryServices.AccountManagement, which Mono does not ship; only the
// members the service calls. It works on this machine's own accounts: users come from
// /etc/passwd with the SIDs the account API stand-in gives them (S-1-22-1-<uid>), and a new
// password is set with chpasswd.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public sealed class PrincipalContext
    {
        public PrincipalContext(ContextType contextType)
        {
            if (contextType != ContextType.Machine)
                throw new NotSupportedException("Only this machine's accounts are known here");
            ContextType = contextType;
        }

        public ContextType ContextType { get; }
    }

    public abstract class Principal
    {
        public PrincipalContext Context { get; protected set; }

        public string SamAccountName { get; set; }

        public SecurityIdentifier Sid { get; protected set; }
    }

    public sealed class UserPrincipal : Principal
    {
        public UserPrincipal(PrincipalContext context)
        {
            Context = context;
        }

        internal UserPrincipal(PrincipalContext context, string name, uint uid) : this(context)
        {
            SamAccountName = name;
            Sid = new SecurityIdentifier("S-1-22-1-" + uid);
        }

        public void SetPassword(string newPassword)
        {
            var start = new ProcessStartInfo("chpasswd") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true };
            using (Process chpasswd = Process.Start(start))
            {
                chpasswd.StandardInput.Write(SamAccountName + ":" + newPassword + "\n");
                chpasswd.StandardInput.Close();
                string error = chpasswd.StandardError.ReadToEnd();
                chpasswd.WaitForExit();
                if (chpasswd.ExitCode != 0)
                    throw new InvalidOperationException("The password of " + SamAccountName + " was not set: " + error.Trim());
            }
        }
    }

    /// <summary>
    /// Finds the users that match the filter's SamAccountName, or all users when it has none.
    /// </summary>
    public sealed class PrincipalSearcher
    {
        private readonly Principal filter;

        public PrincipalSearcher(Principal queryFilter)
        {
            filter = queryFilter;
        }

        public IEnumerable<Principal> FindAll()
        {
            var found = new List<Principal>();
            foreach (string line in File.ReadAllLines("/etc/passwd"))
            {
                string[] fields = line.Split(':');
                uint uid;
                if (fields.Length < 3 || !uint.TryParse(fields[2], out uid))
                    continue;
                if (filter.SamAccountName == null || string.Equals(filter.SamAccountName, fields[0], StringComparison.OrdinalIgnoreCase))
                    found.Add(new UserPrincipal(filter.Context, fields[0], uid));
            }
            return found;
        }
    }
}
