using Lanrovel.Engineering;
using Lanrovel.Engineering.DeviceApplication.Contracts.Services;

namespace Lanrovel.Implementations.DeviceApplication
{
    /// <summary>Registers the device file services and the IO-Link content of device applications.</summary>
    public class DeviceApplicationModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IDeviceFileServices, DeviceFileServices>()
                .Add<IISeriesMotecDeviceApplicationDataService, ISeriesMotecDeviceApplicationData>();
        }

        public void Initialize()
        {
        }
    }
}
