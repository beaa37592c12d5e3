using Lanrovel.Engineering.DeviceStrategies.Strategies;

namespace Lanrovel.Engineering.DeviceC5x0.Strategies.DeviceStrategies
{
    /// <summary>The device strategies of the C5x0 family: the repository holds none.</summary>
    public class DeviceStrategiesRegistrarC5x0 : DeviceStrategiesRegistrar
    {
    }
}
