using Lanrovel.Engineering.DeviceStrategies.Strategies;

namespace Lanrovel.Engineering.SliceIo.StrategyLibrary
{
    /// <summary>The device strategies of the SliceIO modules: the repository holds none.</summary>
    public class DeviceStrategiesRegistrarSliceIo : DeviceStrategiesRegistrar
    {
    }
}
