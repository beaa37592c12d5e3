using Engineering.ComponentModel.DeviceStrategies;
using Engineering.ComponentModel.FunctionStrategies;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device.Contracts.Services
{
    /// <summary>Knows the device strategies and function-strategy factories of the device families.</summary>
    public interface IDeviceStrategyManager
    {
        IDeviceStrategyManager AddDeviceStrategies(IDeviceStrategiesRegistrar registrar);

        IDeviceStrategyManager AddFunctionStrategyFactory(IFunctionStrategyFactory factory);

        /// <summary>
        /// A new strategy of type T for the device, from the first registrar (in the order they were
        /// added) that has one; null when none has.
        /// </summary>
        T GetStrategy<T>(IDevice device) where T : class;
    }
}
