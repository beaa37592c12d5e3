using Lanrovel.Engineering.DeviceStrategies.Strategies;

namespace Lanrovel.Engineering.DeviceI700.Strategies.DeviceStrategies
{
    /// <summary>The device strategies of the I700 family: the repository holds none.</summary>
    public class DeviceStrategiesRegistrarI700 : DeviceStrategiesRegistrar
    {
    }
}
