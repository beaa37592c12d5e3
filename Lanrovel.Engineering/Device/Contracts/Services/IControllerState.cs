using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device.Contracts.Services
{
    /// <summary>The controller state of devices: inhibited or enabled.</summary>
    public interface IControllerState
    {
        bool HasControllerState(IDevice device);

        IControllerStateResult SetControllerState(IDevice device, ControllerState state);

        /// <summary>The state the device reports; from the value last read where cached is set.</summary>
        IControllerStateResult GetControllerState(IDevice device, bool cached);
    }
}
