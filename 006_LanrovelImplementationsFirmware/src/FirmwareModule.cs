namespace Lanrovel.Implementations.Firmware
{
	using Engineering;

	/// <summary>
	/// The module of the firmware implementations. The lfw readers are created by their users, so
	/// the module registers no service.
	/// </summary>
	public class FirmwareModule : IEngineeringModule
	{
		public void AddServices(EngineeringServicesContainer services)
		{
		}

		public void Initialize()
		{
		}
	}
}
