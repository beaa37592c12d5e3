namespace Lanrovel.Implementations.Firmware
{
	using System.IO;
	using System.IO.Compression;

	using Engineering.Firmware.Contracts.Model;

	/// <summary>An entry of a firmware archive: its folder, its name and its data.</summary>
	public class ExternalBinArchiveFile : IExternalBinArchiveFile
	{
		private readonly string archive;

		private readonly string entryName;

		public ExternalBinArchiveFile(string archive, string entryName)
		{
			this.archive = archive;
			this.entryName = entryName;
			int folderEnd = entryName.LastIndexOf('/');
			this.ArchiveFilePath = folderEnd < 0 ? string.Empty : entryName.Substring(0, folderEnd);
			this.ArchiveFileName = entryName.Substring(folderEnd + 1);
		}

		/// <summary>The entry's folder in the archive, '/'-separated; empty at the archive's root.</summary>
		public string ArchiveFilePath { get; }

		public string ArchiveFileName { get; }

		/// <summary>True for an entry at the archive's root, the folder the firmware itself lies in.</summary>
		public bool IsFirmwareRoot => this.ArchiveFilePath.Length == 0;

		/// <summary>A new stream of the unpacked entry on each call; the caller closes it.</summary>
		public MemoryStream MemoryDataStream
		{
			get
			{
				using (ZipArchive zip = ZipFile.OpenRead(this.archive))
				using (Stream data = zip.GetEntry(this.entryName).Open())
				{
					var memory = new MemoryStream();
					data.CopyTo(memory);
					memory.Position = 0;
					return memory;
				}
			}
		}
	}
}
