namespace Lanrovel.Implementations.Firmware
{
	using Engineering.Firmware.Contracts.Model;

	/// <summary>
	/// A firmware of the i300/i400/i500 family (product code "I3", "I4" or "I5"), its images and
	/// settings as <see cref="FirmwareBootProtocol"/> reads them; a setting that the file does not
	/// give is off, empty, or the default named.
	/// </summary>
	public class Firmwarei300 : FirmwareBootProtocol, IFirmwarei300
	{
		public Firmwarei300(LfwFile lfwFile)
			: base(lfwFile)
		{
		}

		public string FirmwareType => this.Settings.Get(nameof(this.FirmwareType), string.Empty);

		public bool IsBootLoader => this.Settings.Get(nameof(this.IsBootLoader), false);

		/// <summary>Whether the external flash may be erased when the hardware check fails (the command line's choice).</summary>
		public bool EraseExternalFlash { get; set; }

		public bool DoFirmwareDeviceCheck => this.Settings.Get(nameof(this.DoFirmwareDeviceCheck), false);

		/// <summary>Where the EEPROM is saved to after it was loaded; nowhere unless set.</summary>
		public string StoreEepromFile { get; set; }

		/// <summary>1: the images have one variant each; 2: the variant is chosen by the device's ident.</summary>
		public int TypeOfExtendedFormat => this.Settings.Get(nameof(this.TypeOfExtendedFormat), 1);

		public bool CheckOptionUnitBootLoaderVersion => this.Settings.Get(nameof(this.CheckOptionUnitBootLoaderVersion), false);

		public string BootLoaderOptionUnitIdentMinVersion => this.Settings.Get(nameof(this.BootLoaderOptionUnitIdentMinVersion), string.Empty);
	}
}
