namespace Lanrovel.Implementations.Firmware
{
	using Engineering.Firmware.Contracts.Model;

	/// <summary>Firmware of an i-series Motec device (XML .lfw of target iSeriesMotec or ATV350).</summary>
	public class FirmwareIsM : ExternalBinFirmware, IFirmwareIsM
	{
		public FirmwareIsM(LfwXmlFile lfw)
			: base(lfw)
		{
		}
	}
}
