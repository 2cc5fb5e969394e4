using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

/// <summary>
/// Writes named entries into a zip archive.
/// </summary>
internal static class Archive
{
	internal sealed class ArchiveEntry
	{
		public string Name { get; private set; }

		public byte[] Content { get; private set; }

		/// <summary>
		/// An entry with null content is written empty.
		/// </summary>
		public static ArchiveEntry Create(string name, byte[] content)
		{
			return new ArchiveEntry { Name = name, Content = content ?? new byte[0] };
		}
	}

	/// <summary>
	/// Replaces any file at the path.
	/// </summary>
	public static void Write(List<ArchiveEntry> entries, string path)
	{
		using (FileStream file = new FileStream(path, FileMode.Create))
		using (ZipArchive zip = new ZipArchive(file, ZipArchiveMode.Create))
		{
			foreach (ArchiveEntry entry in entries)
			{
				using (Stream stream = zip.CreateEntry(entry.Name).Open())
				{
					stream.Write(entry.Content, 0, entry.Content.Length);
				}
			}
		}
	}
}
