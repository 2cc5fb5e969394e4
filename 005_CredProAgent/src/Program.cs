using CredProAgent.LocalAdmins;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Resolves once per process and caches both the outcome and the user name in static fields.
/// </summary>
internal sealed class CredentialUserResolver
{
	private static object syncRoot = new object();

	private static bool? resolved;

	private static string resolvedUser = null;

	/// <summary>
	/// Double-checked lock, so only the first caller resolves. A failed lookup is cached too, and
	/// registry changes made later are not seen.
	/// </summary>
	public static bool IsUserResolved()
	{
		if (!CredentialUserResolver.resolved.HasValue)
		{
			object obj;
			Monitor.Enter(obj = CredentialUserResolver.syncRoot);
			try
			{
				if (!CredentialUserResolver.resolved.HasValue)
				{
					CredentialUserResolver.resolved = new bool?(CredentialUserResolver.TryResolveUser(out CredentialUserResolver.resolvedUser));
				}
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}
		return CredentialUserResolver.resolved.Value;
	}

	private static bool TryResolveUser(out string user)
	{
		user = null;
		RegistryKey key = Registry.LocalMachine.OpenSubKey(ResourceStrings.nr(1463408863));
		bool result;
		if (key == null)
		{
			result = false;
		}
		else
		{
			using (RegistryKey registryKey = key)
			{
				// The value must be a DWORD. Any other type makes the cast throw.
				if ((int)key.GetValue(ResourceStrings.nr(1463408865), 0) == 0)
				{
					result = false;
				}
				else
				{
					List<LocalUser> list = LocalUser.BuildAdminsList();
					// When no name is configured, the first local user whose wr() text ends with a
					// fixed suffix is taken. When a name is configured, it is matched
					// case-insensitively and returned exactly as configured.
					string text = key.GetValue(ResourceStrings.nr(1463408661), string.Empty) as string;
					bool flag = string.IsNullOrEmpty(text);
					foreach (LocalUser localUser in list)
					{
						if (flag)
						{
							if (!localUser.Sid.ToString().EndsWith(ResourceStrings.nr(1463408700)))
							{
								continue;
							}
							user = localUser.SamAccountName;
							result = true;
							return result;
						}
						else
						{
							if (string.Compare(localUser.SamAccountName, text, true) == 0)
							{
								user = text;
								result = true;
								return result;
							}
							continue;
						}
					}
					result = false;
				}
			}
		}
		return result;
	}

	public static string GetResolvedUser()
	{
		if (CredentialUserResolver.IsUserResolved())
		{
			return CredentialUserResolver.resolvedUser;
		}
		return null;
	}
}
