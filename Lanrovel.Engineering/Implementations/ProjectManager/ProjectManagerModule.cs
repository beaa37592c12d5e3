using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;

namespace Lanrovel.Implementations.ProjectManager
{
    /// <summary>Registers the devices of the project.</summary>
    public class ProjectManagerModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IDeviceManager, DeviceManager>();
        }

        public void Initialize()
        {
        }
    }
}
