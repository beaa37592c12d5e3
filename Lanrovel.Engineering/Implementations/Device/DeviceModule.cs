using System;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services.Identification;

namespace Lanrovel.Implementations.Device
{
    /// <summary>
    /// Registers the device services: strategies, descriptions and modules of devices, and the fault reset, the online identification. The
    /// start-up fills the strategy manager with its registrars and function-strategy factories.
    /// </summary>
    public class DeviceModule : ManagerModule<IDeviceStrategyManager>
    {
        public DeviceModule(Action<IDeviceStrategyManager> registerStrategies)
            : base(registerStrategies)
        {
        }

        public override void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IDeviceStrategyManager, DeviceStrategyManager>()
                .Add<IDescriptionManager, DescriptionManager>()
                .Add<ILxdDescriptionManager, DescriptionManager>()
                .Add<IDeviceModuleManager, DeviceModuleManager>()
                .Add<IResetError, DeviceErrorReset>();
            services.Add<IOnlineIdentification, OnlineIdentification>();
        }
    }
}
