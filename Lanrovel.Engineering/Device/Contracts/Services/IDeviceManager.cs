using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device.Contracts.Services
{
    /// <summary>The devices of the project.</summary>
    public interface IDeviceManager
    {
        ReadOnlyCollection<IDevice> Devices { get; }

        /// <summary>Adds an offline device of the type to the project.</summary>
        IDevice CreateDevice(string encodedType);

        /// <summary>
        /// Adds the device at the connection to the project, online: opens the connection where it
        /// is closed and reads the device's type (its encoded type is the device name, object
        /// 0x1008:0). Null when the device cannot be reached or its type has no description.
        /// </summary>
        IDevice CreateDevice(IConnection connection);

        void DeleteDevice(IDevice device);
    }
}
