using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device.Contracts.Services
{
    /// <summary>The state of the application on devices: running or stopped.</summary>
    public interface IApplicationState
    {
        /// <summary>Whether the device's application state can be read, and set.</summary>
        ApplicationStateAccess HasApplicationState(IDevice device);

        IApplicationStateResult SetApplicationState(IDevice device, ApplicationState state);

        /// <summary>The state the device reports; from the value last read where cached is set.</summary>
        IApplicationStateResult GetApplicationState(IDevice device, bool cached);
    }
}
