using Lanrovel.Engineering;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;

namespace Lanrovel.Implementations.ConnectionManager
{
    /// <summary>Registers the connection manager, and the device values reached through it.</summary>
    public class ConnectionManagerModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IConnectionManager, DeviceConnections>()
                .Add<DeviceItems, DeviceItems>();
        }

        public void Initialize()
        {
        }
    }
}
