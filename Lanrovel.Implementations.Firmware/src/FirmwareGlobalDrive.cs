namespace Lanrovel.Implementations.Firmware
{
	using System.IO;

	using Engineering;
	using Engineering.Firmware.Contracts.Model;

	/// <summary>
	/// A firmware of the GlobalDrive family (product code "93"), loaded over a COM port; the data
	/// part of the .lfw file is the flash image. Lines "name=value" of the extended comment, named
	/// after the properties, give the loader's settings: PreLoader and ExLoader name files beside the
	/// firmware file, ManufacturerId and DeviceId list the flash ids known, BaudRates the device's
	/// table of baud rates; a setting that the file does not give is off, 0, or the default named.
	/// </summary>
	public class FirmwareGlobalDrive : IFirmwareGlobalDrive
	{
		private readonly CommentValues settings;

		public FirmwareGlobalDrive(LfwFile lfwFile)
		{
			this.VariantName = lfwFile.VariantExtended;
			this.FullVersion = lfwFile.FullVersion;
			this.FullFileName = lfwFile.LfwFileInfo.FullName;
			this.SizeBin = (uint)(lfwFile.LengthExBinFile - lfwFile.HeaderSize);
			this.settings = new CommentValues(lfwFile.CommentExtended);
		}

		public string VariantName { get; }

		public string FullVersion { get; }

		public byte CpuId => this.settings.Get<byte>(nameof(this.CpuId), 0);

		public string CpuType => this.settings.Get(nameof(this.CpuType), string.Empty);

		public string PreLoader => this.Beside(nameof(this.PreLoader));

		public string ExLoader => this.Beside(nameof(this.ExLoader));

		public int PreLoaderTimeout => this.settings.Get(nameof(this.PreLoaderTimeout), 5000);

		public int ExLoaderTimeout => this.settings.Get(nameof(this.ExLoaderTimeout), 5000);

		/// <summary>Whether the control card is checked: 0 no.</summary>
		public int CheckCtrlCardVersion => this.settings.Get(nameof(this.CheckCtrlCardVersion), 0);

		public int CheckCtrlCardTimeout => this.settings.Get(nameof(this.CheckCtrlCardTimeout), 5000);

		/// <summary>The control card versions the firmware runs on, one bit each (1: version 1, 2: version 2).</summary>
		public uint SupportedCtrlCardVersion => this.settings.Get(nameof(this.SupportedCtrlCardVersion), 0u);

		public int CheckFlashTimeout => this.settings.Get(nameof(this.CheckFlashTimeout), 5000);

		public ReadOnlyCollection<uint> ManufacturerId => this.settings.GetList<uint>(nameof(this.ManufacturerId), string.Empty);

		public ReadOnlyCollection<uint> DeviceId => this.settings.GetList<uint>(nameof(this.DeviceId), string.Empty);

		public bool Check1ByteOfManufacturerId => this.settings.Get(nameof(this.Check1ByteOfManufacturerId), false);

		public bool Check1ByteOfDeviceId => this.settings.Get(nameof(this.Check1ByteOfDeviceId), false);

		public byte ManufacturerIdAcknowledge => this.settings.Get<byte>(nameof(this.ManufacturerIdAcknowledge), 0);

		public byte DeviceIdAcknowledge => this.settings.Get<byte>(nameof(this.DeviceIdAcknowledge), 0);

		public byte FlashAcknowledge => this.settings.Get<byte>(nameof(this.FlashAcknowledge), 0);

		public byte FlashNak => this.settings.Get<byte>(nameof(this.FlashNak), 0);

		public byte FlashIdBlock => this.settings.Get<byte>(nameof(this.FlashIdBlock), 0);

		public int ClearFlashTimeout => this.settings.Get(nameof(this.ClearFlashTimeout), 30000);

		public string FullFileName { get; }

		/// <summary>The size of the flash image, the data part of the file.</summary>
		public uint SizeBin { get; }

		public uint FlashBlockSize => this.settings.Get(nameof(this.FlashBlockSize), 0x4000u);

		/// <summary>Where the download date, module number and file name go in the image; 0 nowhere.</summary>
		public uint DownloadInfoOffset => this.settings.Get(nameof(this.DownloadInfoOffset), 0u);

		public byte BaudRateAcknowledge => this.settings.Get<byte>(nameof(this.BaudRateAcknowledge), 0);

		/// <summary>The place of the baud rate in the device's table (BaudRates, 9600,19200,38400,57600,115200 by default).</summary>
		public byte GetBaudRateIndex(int baudRate)
		{
			return (byte)this.settings.GetList<int>("BaudRates", "9600,19200,38400,57600,115200").IndexOf(baudRate);
		}

		private string Beside(string name)
		{
			return Path.Combine(Path.GetDirectoryName(this.FullFileName), this.settings.Get(name, string.Empty));
		}
	}
}
