/*
 * Registers the project's device manager, project manager and device links, with ProjectManager
 * standing for both IProjectManager and IObjectFactory; Initialize does nothing.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.ProjectManager.Contracts.Services;

namespace Lanrovel.Implementations.ProjectManager
{
    /// <summary>Registers the devices of the project.</summary>
    public class ProjectManagerModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IDeviceManager, DeviceManager>();
            services.Add<IProjectManager, ProjectManager>().Add<IObjectFactory, ProjectManager>().Add<IDeviceLinks, DeviceLinks>();
        }

        public void Initialize()
        {
        }
    }
}
