using Lanrovel.Engineering.DeviceStrategies.Strategies;

namespace Lanrovel.Engineering.Device9400.Strategies.DeviceStrategies
{
    /// <summary>The device strategies of the 9400 family: the repository holds none.</summary>
    public class DeviceStrategiesRegistrar9400 : DeviceStrategiesRegistrar
    {
    }
}
