using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Builds a diagnostic archive on the desktop from one event log, three HKLM registry keys and two
/// data files. All entry names and the archive name share one prefix, so the files from one run
/// group together.
/// </summary>
internal sealed class LogFileLocator
{
	private struct RegistryProbe
	{
		public string Path;

		public string ValueName;

		public RegistryProbe(string path, string valueName)
		{
			this.Path = path;
			this.ValueName = valueName;
		}
	}

	internal static string CollectInventory()
	{
		EventLogReader eventLog = new EventLogReader(ResourceStrings.nr(1463409459));
		// The prefix is the identifier from ReadIdentifier, then a separator, then the current
		// local time. When no identifier is found, the prefix starts with the separator.
		string prefix = LogFileLocator.ReadIdentifier() + ResourceStrings.nr(1463410631) + DateTime.Now.ToString(ResourceStrings.nr(1463410687));
		string eventLogEntryName = prefix + ResourceStrings.nr(1463410437);
		string settingsEntryName = prefix + ResourceStrings.nr(1463410472);
		string archivePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), ResourceStrings.nr(1463410525) + prefix + ResourceStrings.nr(1463410463));
		List<Archive.ArchiveEntry> entries = new List<Archive.ArchiveEntry>();
		entries.Add(Archive.ArchiveEntry.Create(eventLogEntryName, eventLog.ReadAsText()));
		// This entry is added even when the key is missing, with null content. The next two keys
		// are skipped when absent.
		RegistryKey settingsKey = Registry.LocalMachine.OpenSubKey(ResourceStrings.nr(1463410504));
		try
		{
			entries.Add(Archive.ArchiveEntry.Create(settingsEntryName, LogFileLocator.SerializeKey(settingsKey)));
		}
		finally
		{
			if (settingsKey != null)
			{
				settingsKey.Dispose();
			}
		}
		RegistryKey secondKey = Registry.LocalMachine.OpenSubKey(ResourceStrings.nr(1463410547));
		try
		{
			if (secondKey != null)
			{
				entries.Add(Archive.ArchiveEntry.Create(prefix + ResourceStrings.nr(1463410343), LogFileLocator.SerializeKey(secondKey)));
			}
		}
		finally
		{
			if (secondKey != null)
			{
				secondKey.Dispose();
			}
		}
		RegistryKey thirdKey = Registry.LocalMachine.OpenSubKey(ResourceStrings.nr(1463410369));
		try
		{
			if (thirdKey != null)
			{
				entries.Add(Archive.ArchiveEntry.Create(prefix + ResourceStrings.nr(1463410220), LogFileLocator.SerializeKey(thirdKey)));
			}
		}
		finally
		{
			if (thirdKey != null)
			{
				thirdKey.Dispose();
			}
		}
		LogFileLocator.AddDataFile(entries, prefix, ResourceStrings.nr(1463410260));
		LogFileLocator.AddDataFile(entries, prefix, ResourceStrings.nr(1463410297));
		// The archive is written only after every entry has been gathered.
		Archive.Write(entries, archivePath);
		return archivePath;
	}

	/// <summary>
	/// A missing file is skipped. Any read error, such as a locked file or denied access, is
	/// swallowed, so one file cannot stop the archive.
	/// </summary>
	private static void AddDataFile(List<Archive.ArchiveEntry> entries, string prefix, string fileName)
	{
		try
		{
			string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ResourceStrings.nr(1463409459), fileName);
			if (File.Exists(filePath))
			{
				byte[] content = File.ReadAllBytes(filePath);
				string entryName = prefix + ResourceStrings.nr(1463410631) + fileName;
				entries.Add(Archive.ArchiveEntry.Create(entryName, content));
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Probes are tried in order and the first non-empty string value wins. A non-string value is
	/// ignored. Returns an empty string when the root key or every value is missing.
	/// </summary>
	private static string ReadIdentifier()
	{
		string result = string.Empty;
		using (RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(ResourceStrings.nr(1463410504)))
		{
			if (rootKey == null)
			{
				return result;
			}
			LogFileLocator.RegistryProbe[] probes = new LogFileLocator.RegistryProbe[]
			{
				new LogFileLocator.RegistryProbe(ResourceStrings.nr(1463410272), ResourceStrings.nr(1463406994)),
				new LogFileLocator.RegistryProbe(ResourceStrings.nr(1463406991), ResourceStrings.nr(1463407035))
			};
			foreach (LogFileLocator.RegistryProbe probe in probes)
			{
				using (RegistryKey subKey = rootKey.OpenSubKey(probe.Path))
				{
					if (subKey != null)
					{
						string value = subKey.GetValue(probe.ValueName) as string;
						if (!string.IsNullOrEmpty(value))
						{
							result = value;
							break;
						}
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Covers one level only: each direct subkey and its values. Values on the key itself and
	/// deeper subkeys are left out. Returns null for a null key. WriteSeparator is called only
	/// between siblings, never before the first one.
	/// </summary>
	private static byte[] SerializeKey(RegistryKey key)
	{
		if (key == null)
		{
			return null;
		}
		RegistrySerializer serializer = new RegistrySerializer();
		serializer.StartObject();
		int keyIndex = 0;
		foreach (string subKeyName in key.GetSubKeyNames())
		{
			if (keyIndex != 0)
			{
				serializer.WriteSeparator();
			}
			serializer.StartKey(subKeyName);
			RegistryKey subKey = key.OpenSubKey(subKeyName);
			try
			{
				int valueIndex = 0;
				foreach (string valueName in subKey.GetValueNames())
				{
					if (valueIndex != 0)
					{
						serializer.WriteSeparator();
					}
					serializer.WriteValue(valueName, subKey.GetValue(valueName));
					valueIndex++;
				}
			}
			finally
			{
				if (subKey != null)
				{
					subKey.Dispose();
				}
			}
			serializer.EndObject();
			keyIndex++;
		}
		serializer.EndObject();
		return serializer.ToBytes();
	}
}
