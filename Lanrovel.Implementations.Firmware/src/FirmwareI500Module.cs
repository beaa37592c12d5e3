namespace Lanrovel.Implementations.Firmware
{
	using Engineering.Firmware.Contracts.Model;

	/// <summary>Firmware of an i500 module (XML .lfw of target i500Module).</summary>
	public class FirmwareI500Module : ExternalBinFirmware, IFirmwareI500Module
	{
		public FirmwareI500Module(LfwXmlFile lfw)
			: base(lfw)
		{
		}
	}
}
