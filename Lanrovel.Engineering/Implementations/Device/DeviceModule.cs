using System;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;

namespace Lanrovel.Implementations.Device
{
    /// <summary>
    /// The module of the devices. A program that has device strategies hands a callback that
    /// registers them; without one the module adds nothing.
    /// </summary>
    public class DeviceModule : IEngineeringModule
    {
        public DeviceModule(Action<IDeviceStrategyManager> registerStrategies)
        {
            this.RegisterStrategies = registerStrategies;
        }

        public Action<IDeviceStrategyManager> RegisterStrategies { get; }

        public void AddServices(EngineeringServicesContainer services)
        {
        }

        public void Initialize()
        {
        }
    }
}
