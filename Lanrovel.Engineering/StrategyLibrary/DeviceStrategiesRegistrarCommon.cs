using Lanrovel.Engineering.DeviceStrategies.Strategies;

namespace Lanrovel.Engineering.StrategyLibrary
{
    /// <summary>The device strategies of the common strategy library: the repository holds none.</summary>
    public class DeviceStrategiesRegistrarCommon : DeviceStrategiesRegistrar
    {
    }
}
