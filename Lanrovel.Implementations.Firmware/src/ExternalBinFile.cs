namespace Lanrovel.Implementations.Firmware
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.IO.Compression;
	using System.Linq;

	using Engineering.Firmware.Contracts.Model;

	/// <summary>A file of an XML .lfw container; a .zip file is an archive.</summary>
	public class ExternalBinFile : IExternalBinFile
	{
		public ExternalBinFile(FileInfo file)
		{
			this.File = file;
		}

		public FileInfo File { get; }

		public bool IsArchive => string.Equals(this.File.Extension, ".zip", StringComparison.OrdinalIgnoreCase);

		/// <summary>The archive's file entries (folders left out), read anew on each call.</summary>
		public IList<IExternalBinArchiveFile> ArchiveFiles
		{
			get
			{
				using (ZipArchive archive = ZipFile.OpenRead(this.File.FullName))
				{
					return archive.Entries.Where(entry => entry.Name.Length > 0)
						.Select(entry => (IExternalBinArchiveFile)new ExternalBinArchiveFile(this.File.FullName, entry.FullName))
						.ToList();
				}
			}
		}

		/// <summary>
		/// True when the file reads back whole: it exists and, for an archive, every entry unpacks to
		/// the length the archive gives it. The container names no checksums, so the data's own
		/// consistency is what is checked.
		/// </summary>
		public bool ChecksumCheck
		{
			get
			{
				if (!this.File.Exists)
				{
					return false;
				}

				if (!this.IsArchive)
				{
					return true;
				}

				try
				{
					using (ZipArchive archive = ZipFile.OpenRead(this.File.FullName))
					{
						return archive.Entries.All(entry =>
						{
							using (Stream data = entry.Open())
							{
								var buffer = new byte[81920];
								long length = 0;
								for (int read; (read = data.Read(buffer, 0, buffer.Length)) > 0;)
								{
									length += read;
								}

								return length == entry.Length;
							}
						});
					}
				}
				catch (InvalidDataException)
				{
					return false;
				}
			}
		}

		/// <summary>The bytes that go to the device: the unpacked entries of an archive (none of a broken one), else the file's length.</summary>
		internal long DataSize
		{
			get
			{
				if (!this.File.Exists)
				{
					return 0;
				}

				if (!this.IsArchive)
				{
					return this.File.Length;
				}

				try
				{
					using (ZipArchive archive = ZipFile.OpenRead(this.File.FullName))
					{
						return archive.Entries.Sum(entry => entry.Length);
					}
				}
				catch (InvalidDataException)
				{
					return 0;
				}
			}
		}
	}
}
