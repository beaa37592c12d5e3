using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device.Contracts.Services
{
    /// <summary>Resets the fault of a device.</summary>
    public interface IResetError
    {
        /// <summary>Resets the fault of the device's axis; false where the device could not be told.</summary>
        bool ResetError(IDevice device, int axis);
    }
}
