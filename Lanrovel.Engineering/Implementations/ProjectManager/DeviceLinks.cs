/*
 * Keeps the links in one map that holds each pair both ways, so either device finds the other;
 * every access is under a lock on the map.
 */
using System.Collections.Generic;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.ProjectManager
{
    /// <summary>The linked pairs of devices of the project; each device is linked with one other at most.</summary>
    internal sealed class DeviceLinks : IDeviceLinks
    {
        /// <summary>
        /// A link of A and B is stored as both A to B and B to A.
        /// </summary>
        private readonly Dictionary<IDevice, IDevice> links = new Dictionary<IDevice, IDevice>();

        public bool HasLink(IDevice device)
        {
            return this.GetLinkedDevice(device) != null;
        }

        public IDevice GetLinkedDevice(IDevice device)
        {
            lock (this.links)
            {
                return this.links.TryGetValue(device, out IDevice linked) ? linked : null;
            }
        }

        public void AddDeviceLink(IDevice device, IDevice linkedDevice, bool notify)
        {
            lock (this.links)
            {
                // Breaking both devices' old links first keeps the pairing one to one: with A and
                // B linked, linking B with C unlinks A, leaving only B and C.
                this.Unlink(device);
                this.Unlink(linkedDevice);
                this.links[device] = linkedDevice;
                this.links[linkedDevice] = device;
            }
        }

        /// <summary>
        /// Called only under the lock; it removes both directions of the device's link.
        /// </summary>
        private void Unlink(IDevice device)
        {
            if (this.links.TryGetValue(device, out IDevice linked))
            {
                this.links.Remove(linked);
                this.links.Remove(device);
            }
        }
    }
}
