using System.Collections.Generic;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.ProjectManager
{
    /// <summary>The devices of the project, in the order they were created.</summary>
    internal sealed class DeviceManager : IDeviceManager
    {
        private readonly List<IDevice> devices = new List<IDevice>();

        public ReadOnlyCollection<IDevice> Devices
        {
            get
            {
                lock (this.devices)
                {
                    return new ReadOnlyCollection<IDevice>(this.devices);
                }
            }
        }

        public IDevice CreateDevice(string encodedType)
        {
            return this.Add(new ProjectDevice(encodedType));
        }

        public void DeleteDevice(IDevice device)
        {
            lock (this.devices)
            {
                this.devices.Remove(device);
            }
        }

        private IDevice Add(IDevice device)
        {
            lock (this.devices)
            {
                this.devices.Add(device);
            }

            return device;
        }
    }
}
