/*
 * Registers DeviceStates as both the controller-state and the application-state service, so the
 * two are answered by the same implementation.
 */
namespace Lanrovel.Engineering.Device.ControllerPlatform.Implementations
{
    /// <summary>Registers the controller and application states of devices.</summary>
    public class ControllerPlatformModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<Contracts.Services.IControllerState, DeviceStates>()
                .Add<Contracts.Services.IApplicationState, DeviceStates>();
        }

        /// <summary>
        /// Nothing needs to be set up once services are added.
        /// </summary>
        public void Initialize()
        {
        }
    }
}
