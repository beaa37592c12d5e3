namespace Lanrovel.Implementations.Firmware
{
	using Engineering;
	using Engineering.Firmware.Contracts.Services;

	/// <summary>
	/// The module of the firmware implementations: it registers the firmware provider. The lfw
	/// readers are created by their users.
	/// </summary>
	public class FirmwareModule : IEngineeringModule
	{
		public void AddServices(EngineeringServicesContainer services)
		{
			services.Add<IFirmwareProvider, FirmwareProvider>();
		}

		public void Initialize()
		{
		}
	}
}
