using Lanrovel.Engineering.DeviceStrategies.Strategies;

namespace Lanrovel.Engineering.DeviceI900.Strategies.DeviceStrategies
{
    /// <summary>The device strategies of the I900 family: the repository holds none.</summary>
    public class DeviceStrategiesRegistrarI900 : DeviceStrategiesRegistrar
    {
    }
}
