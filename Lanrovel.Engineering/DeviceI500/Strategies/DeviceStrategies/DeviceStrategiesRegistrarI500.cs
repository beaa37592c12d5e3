using Lanrovel.Engineering.DeviceStrategies.Strategies;

namespace Lanrovel.Engineering.DeviceI500.Strategies.DeviceStrategies
{
    /// <summary>The device strategies of the I500 family: the repository holds none.</summary>
    public class DeviceStrategiesRegistrarI500 : DeviceStrategiesRegistrar
    {
    }
}
