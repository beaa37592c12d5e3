using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device.Contracts.Services
{
    /// <summary>The devices of the project.</summary>
    public interface IDeviceManager
    {
        ReadOnlyCollection<IDevice> Devices { get; }

        /// <summary>Adds an offline device of the type to the project.</summary>
        IDevice CreateDevice(string encodedType);

        void DeleteDevice(IDevice device);
    }
}
