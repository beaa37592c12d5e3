namespace Lanrovel.Implementations.Firmware
{
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	using Engineering.Firmware.Contracts.Model;

	/// <summary>
	/// Firmware of an XML .lfw container: the files its Firmware entries name, found beside the
	/// .lfw, in the order of their numbers. A .zip among them is an archive whose entries go to the
	/// device one by one.
	/// </summary>
	public abstract class ExternalBinFirmware : IExternalBin
	{
		protected ExternalBinFirmware(LfwXmlFile lfw)
		{
			this.VariantName = lfw.VariantExtended;
			this.FullVersion = lfw.FullVersion;
			this.EncodedType = lfw.Ekz;
			this.ListOfExternalFiles = lfw.FileList.OrderBy(entry => entry.Index)
				.Select(entry => (IExternalBinFile)new ExternalBinFile(new FileInfo(Path.Combine(lfw.LfwFileInfo.DirectoryName, entry.FileName))))
				.ToList();
		}

		public string VariantName { get; }

		public string FullVersion { get; }

		/// <summary>The product type of the container, which the device's type is compared with.</summary>
		public string EncodedType { get; }

		/// <summary>Null: the firmware is the list of files, not a single image.</summary>
		public string RawFirmwareFile => null;

		public IList<IExternalBinFile> ListOfExternalFiles { get; }

		/// <summary>The bytes that go to the device: an archive's entries unpacked, other files whole.</summary>
		public long TotalDataSize => this.ListOfExternalFiles.Cast<ExternalBinFile>().Sum(file => file.DataSize);
	}
}
