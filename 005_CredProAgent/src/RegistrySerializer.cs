using System;
using System.Globalization;
using System.Text;

/// <summary>
/// Writes registry keys and values as nested JSON text: StartObject() opens the outer object,
/// StartKey(name) opens a key, WriteValue(name, value) writes a value, WriteSeparator() separates
/// siblings and EndObject() closes the innermost object. ToBytes() gives the text as UTF-8.
/// </summary>
internal sealed class RegistrySerializer
{
	private readonly StringBuilder text = new StringBuilder();

	public void StartObject()
	{
		this.text.Append('{');
	}

	public void StartKey(string name)
	{
		this.AppendString(name);
		this.text.Append(":{");
	}

	public void WriteSeparator()
	{
		this.text.Append(',');
	}

	/// <summary>
	/// Numbers stay numbers, a multi-string becomes an array, binary data base64 text, and any
	/// other value its text.
	/// </summary>
	public void WriteValue(string name, object value)
	{
		this.AppendString(name);
		this.text.Append(':');
		if (value is int || value is long)
		{
			this.text.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
		}
		else if (value is string[] strings)
		{
			this.text.Append('[');
			for (int i = 0; i < strings.Length; i++)
			{
				if (i != 0)
				{
					this.text.Append(',');
				}
				this.AppendString(strings[i]);
			}
			this.text.Append(']');
		}
		else if (value is byte[] bytes)
		{
			this.AppendString(Convert.ToBase64String(bytes));
		}
		else
		{
			this.AppendString(value?.ToString());
		}
	}

	public void EndObject()
	{
		this.text.Append('}');
	}

	public byte[] ToBytes()
	{
		return Encoding.UTF8.GetBytes(this.text.ToString());
	}

	private void AppendString(string value)
	{
		if (value == null)
		{
			this.text.Append("null");
			return;
		}
		this.text.Append('"');
		foreach (char c in value)
		{
			switch (c)
			{
				case '"': this.text.Append("\\\""); break;
				case '\\': this.text.Append("\\\\"); break;
				case '\n': this.text.Append("\\n"); break;
				case '\r': this.text.Append("\\r"); break;
				case '\t': this.text.Append("\\t"); break;
				default:
					if (c < ' ')
					{
						this.text.Append("\\u").Append(((int)c).ToString("x4"));
					}
					else
					{
						this.text.Append(c);
					}
					break;
			}
		}
		this.text.Append('"');
	}
}
