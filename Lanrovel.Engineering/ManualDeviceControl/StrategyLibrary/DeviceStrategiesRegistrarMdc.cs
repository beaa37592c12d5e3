using Lanrovel.Engineering.DeviceStrategies.Strategies;

namespace Lanrovel.Engineering.ManualDeviceControl.StrategyLibrary
{
    /// <summary>The device strategies of the manual device control: the repository holds none.</summary>
    public class DeviceStrategiesRegistrarMdc : DeviceStrategiesRegistrar
    {
    }
}
