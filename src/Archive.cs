/*
 * Reads a ZIP stream one file at a time. Each Read call moves a shared index forward and skips
 * entries whose names end in "/". It returns the next file's name together with its whole contents
 * as a byte array, and returns null once the entries run out.
 */
using System.IO;
using System.IO.Compression;

namespace Reflector
{
	internal class Archive
	{
		private ZipArchive		zipArchive;
		private int				index;

		public Archive(Stream stream)
		{
			// Passing true for leaveOpen means the archive does not own the caller's stream, so
			// the caller stays responsible for closing it.
			this.zipArchive = new ZipArchive(stream, ZipArchiveMode.Read, true);
		}

		public ArchiveItem Read()
		{
			while (this.index < this.zipArchive.Entries.Count)
			{
				ZipArchiveEntry entry = this.zipArchive.Entries[this.index];
				this.index++;

				if (!entry.FullName.EndsWith("/"))
				{
					using (Stream stream = entry.Open())
					{
						MemoryStream memoryStream = new MemoryStream();
						stream.CopyTo(memoryStream);
						return new ArchiveItem(entry.FullName, memoryStream.ToArray());
					}
				}
			}
			return null;
		}
	}

	internal class ArchiveItem
	{
		private string		name;
		private byte[]		value;

		public ArchiveItem(string name, byte[] value)
		{
			this.name = name;
			this.value = value;
		}

		public string Name
		{
			get
			{
				return this.name;
			}
		}

		public byte[] Value
		{
			get
			{
				return this.value;
			}
		}
	}
}
