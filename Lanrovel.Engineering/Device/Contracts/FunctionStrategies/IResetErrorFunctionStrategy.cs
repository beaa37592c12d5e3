using Engineering.ComponentModel.FunctionStrategies;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device.Contracts.FunctionStrategies
{
    /// <summary>Resets the error state of a device's axis.</summary>
    public interface IResetErrorFunctionStrategy : IFunctionStrategy
    {
        object Context { get; set; }

        /// <summary>The axis whose error is reset.</summary>
        int GetAxis(IDevice device);

        /// <summary>True when the device took the reset.</summary>
        bool ResetError(IDevice device, int axis);
    }
}
