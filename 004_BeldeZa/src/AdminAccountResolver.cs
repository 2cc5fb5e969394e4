using CredProAgent.LocalAdmins;
using Microsoft.Win32;
using System.Collections.Generic;

/// <summary>
/// The result and the account name are resolved once per process, so later registry changes have no
/// effect until restart.
/// </summary>
internal sealed class AdminAccountResolver
{
    private static bool? _hasAdminAccount;

    public AdminAccountResolver()
    {
    }

    private static object _padlock = new object();
    private static string _adminAccount = null;

    public static bool HasAdminAccount()
    {
        if(_hasAdminAccount.HasValue)
            return _hasAdminAccount.Value;

        lock(_padlock)
        {
            if(!_hasAdminAccount.HasValue)
                _hasAdminAccount = ResolveAdminAccount(out _adminAccount);
        }
        return _hasAdminAccount.Value;
    }

    public static string GetAdminAccount()
    {
        if(HasAdminAccount())
            return _adminAccount;

        return null;
    }

    /// <summary>
    /// Requires the key and a nonzero flag value. With no configured name, it takes the first admin
    /// whose SID ends with the configured suffix. Otherwise it matches the SAM name
    /// case-insensitively and returns the configured spelling.
    /// </summary>
    private static bool ResolveAdminAccount(out string account)
    {
        account = null;
        using(RegistryKey key = Registry.LocalMachine.OpenSubKey(StringTable.Get(849651136)))
        {
            if(key == null)
                return false;

            if((int)key.GetValue(StringTable.Get(849651090), 0) == 0)
                return false;

            List<LocalUser> admins = LocalUser.BuildAdminsList();
            string configuredName = key.GetValue(StringTable.Get(849651086), string.Empty) as string;
            bool useBuiltIn = string.IsNullOrEmpty(configuredName);
            foreach(LocalUser user in admins)
            {
                if(useBuiltIn)
                {
                    if(!user.Sid.ToString().EndsWith(StringTable.Get(849650277)))
                        continue;

                    account = user.SamAccountName;
                    return true;
                }

                if(string.Compare(user.SamAccountName, configuredName, true) == 0)
                {
                    account = configuredName;
                    return true;
                }
            }
        }
        return false;
    }
}
