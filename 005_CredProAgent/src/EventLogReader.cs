using System;
using System.Diagnostics;
using System.Text;

/// <summary>
/// Reads one event log of this machine as text, one entry a line.
/// </summary>
internal sealed class EventLogReader
{
	private readonly string logName;

	public EventLogReader(string logName)
	{
		this.logName = logName;
	}

	/// <summary>
	/// The log's entries as UTF-8 text: time, type, source and message, tab-separated. A log that
	/// does not exist or cannot be read gives no bytes.
	/// </summary>
	public byte[] ReadAsText()
	{
		StringBuilder text = new StringBuilder();
		try
		{
			if (EventLog.Exists(this.logName))
			{
				using (EventLog log = new EventLog(this.logName))
				{
					foreach (EventLogEntry entry in log.Entries)
					{
						text.Append(entry.TimeGenerated.ToString("o")).Append('\t').Append(entry.EntryType).Append('\t')
							.Append(entry.Source).Append('\t').Append(entry.Message).Append("\r\n");
					}
				}
			}
		}
		catch (Exception)
		{
		}
		return Encoding.UTF8.GetBytes(text.ToString());
	}
}
