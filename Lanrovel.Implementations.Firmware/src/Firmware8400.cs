namespace Lanrovel.Implementations.Firmware
{
	using Engineering.Firmware.Contracts.Model;

	/// <summary>
	/// A firmware of the 8400 family (product code "84"), its images and settings as
	/// <see cref="FirmwareBootProtocol"/> reads them; a setting that the file does not give is off, 0,
	/// or the default named.
	/// </summary>
	public class Firmware8400 : FirmwareBootProtocol, IFirmware8400
	{
		public Firmware8400(LfwFile lfwFile)
			: base(lfwFile)
		{
		}

		public uint BaseUnitRestart => this.Settings.Get(nameof(this.BaseUnitRestart), 0u);

		public uint SecondControlUnitRestart => this.Settings.Get(nameof(this.SecondControlUnitRestart), 0u);

		public bool HasSecondControlUnit => this.Settings.Get(nameof(this.HasSecondControlUnit), false);

		public bool HasMci1 => this.Settings.Get(nameof(this.HasMci1), false);

		public bool IsMci => this.Settings.Get(nameof(this.IsMci), false);

		public bool IsMotec => this.Settings.Get(nameof(this.IsMotec), false);

		public uint HardwareInterfaceIdControlUnit => this.Settings.Get(nameof(this.HardwareInterfaceIdControlUnit), 0u);

		public uint HardwareInterfaceIdBaseUnit => this.Settings.Get(nameof(this.HardwareInterfaceIdBaseUnit), 0u);

		public uint HardwareInterfaceIdSecondControlUnit => this.Settings.Get(nameof(this.HardwareInterfaceIdSecondControlUnit), 0u);

		public uint HardwareInterfaceIdMci1 => this.Settings.Get(nameof(this.HardwareInterfaceIdMci1), 0u);

		public bool CheckCUBootLoaderVersion => this.Settings.Get(nameof(this.CheckCUBootLoaderVersion), false);

		public bool CheckCuBootLoaderMaxVersion => this.Settings.Get(nameof(this.CheckCuBootLoaderMaxVersion), false);

		public uint BootLoaderCUMinVersion => this.Settings.Get(nameof(this.BootLoaderCUMinVersion), 0u);

		public uint BootLoaderCuMaxVersion => this.Settings.Get(nameof(this.BootLoaderCuMaxVersion), 0u);

		public bool CheckBUBootLoaderVersion => this.Settings.Get(nameof(this.CheckBUBootLoaderVersion), false);

		public bool CheckBuBootLoaderMaxVersion => this.Settings.Get(nameof(this.CheckBuBootLoaderMaxVersion), false);

		public uint BootLoaderBUMinVersion => this.Settings.Get(nameof(this.BootLoaderBUMinVersion), 0u);

		public uint BootLoaderBuMaxVersion => this.Settings.Get(nameof(this.BootLoaderBuMaxVersion), 0u);

		public bool CheckMciBootLoaderVersion => this.Settings.Get(nameof(this.CheckMciBootLoaderVersion), false);

		public bool CheckMciBootLoaderMaxVersion => this.Settings.Get(nameof(this.CheckMciBootLoaderMaxVersion), false);

		public uint BootLoaderMciMinVersion => this.Settings.Get(nameof(this.BootLoaderMciMinVersion), 0u);

		public uint BootLoaderMciMaxVersion => this.Settings.Get(nameof(this.BootLoaderMciMaxVersion), 0u);

		public int DoSomethingInternalCU => this.Settings.Get(nameof(this.DoSomethingInternalCU), 0);

		public int DoSomethingExternalCU => this.Settings.Get(nameof(this.DoSomethingExternalCU), 0);

		public int DoSomethingBU => this.Settings.Get(nameof(this.DoSomethingBU), 0);

		public int DoSomethingSecondCU => this.Settings.Get(nameof(this.DoSomethingSecondCU), 0);

		public int DoSomethingMci1 => this.Settings.Get(nameof(this.DoSomethingMci1), 0);
	}
}
