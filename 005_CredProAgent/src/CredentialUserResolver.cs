using CredProAgent.LocalAdmins;
using Microsoft.Win32;
using System;
using System.Collections.Generic;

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
			lock (CredentialUserResolver.syncRoot)
			{
				if (!CredentialUserResolver.resolved.HasValue)
				{
					CredentialUserResolver.resolved = CredentialUserResolver.TryResolveUser(out CredentialUserResolver.resolvedUser);
				}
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
			using (key)
			{
				// The value must be a DWORD. Any other type makes the cast throw.
				if ((int)key.GetValue(ResourceStrings.nr(1463408865), 0) == 0)
				{
					result = false;
				}
				else
				{
					List<LocalUser> admins = LocalUser.BuildAdminsList();
					// When no name is configured, the first local user whose SID ends with a fixed
					// suffix is taken. When a name is configured, it is matched case-insensitively
					// and returned exactly as configured.
					string configuredName = key.GetValue(ResourceStrings.nr(1463408661), string.Empty) as string;
					bool useBuiltIn = string.IsNullOrEmpty(configuredName);
					foreach (LocalUser localUser in admins)
					{
						if (useBuiltIn)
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
							if (string.Compare(localUser.SamAccountName, configuredName, true) == 0)
							{
								user = configuredName;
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
