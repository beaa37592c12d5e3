using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device.Contracts.Services
{
    /// <summary>Pairs of devices that stand for one drive, such as a project device and the device found online.</summary>
    public interface IDeviceLinks
    {
        bool HasLink(IDevice device);

        /// <summary>The device linked with this one; null when there is none.</summary>
        IDevice GetLinkedDevice(IDevice device);

        /// <summary>Links the two devices, each then linked with the other only; the flag is accepted and unused.</summary>
        void AddDeviceLink(IDevice device, IDevice linkedDevice, bool notify);
    }
}
