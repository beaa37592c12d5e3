/*
 * Keeps the project's device list and makes devices either from an encoded type or from a live
 * connection. A device from a connection gets its type by reading its name over that connection.
 * It is accepted only when a description of that type exists, then bound to the connection and
 * added. All list access is under a lock on the list.
 */
using System.Collections.Generic;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Implementations.ConnectionManager;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;

namespace Lanrovel.Implementations.ProjectManager
{
    /// <summary>The devices of the project, in the order they were created; an online one is given its connection.</summary>
    internal sealed class DeviceManager : IDeviceManager
    {
        /// <summary>The device name, which gives the device's encoded type.</summary>
        private static readonly IndexId DeviceName = new IndexId(0x1008, 0);

        private readonly List<IDevice> devices = new List<IDevice>();
        private readonly SystemManager.ITracing tracing;

        public DeviceManager()
        {
            this.tracing = SystemManager.GetTracing(this);
        }

        [Dependency]
        public ICommunication Communication { get; set; }

        [Dependency]
        public DeviceItems Items { get; set; }

        [Dependency]
        public IDescriptionManager Descriptions { get; set; }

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

        public IDevice CreateDevice(IConnection connection)
        {
            // A connection that is already open is used as it is; otherwise it is opened first,
            // and a failed open skips the name read.
            IResult<IConnection, bool> opened = connection.IsOpen ? null : this.Communication.Open(connection);
            IResult<ParameterId, object> name = opened?.HasError == true ? null : this.Items.Read(connection, DeviceName, ItemDataType.String);
            // Either a failed open or a failed read gives no device: the error is traced and null
            // is returned.
            if (name == null || name.HasError)
            {
                this.tracing.Error("No device at the connection: {0}", opened?.ErrorObject ?? name.ErrorObject);
                return null;
            }

            var device = new ProjectDevice((string)name.ResultObject);
            // The description is checked before connecting, so a device of an unknown type is
            // neither connected nor added.
            if (this.Descriptions.GetDescription(device) == null)
            {
                this.tracing.Error("No description of the device's type: {0}", device.EncodedType);
                return null;
            }

            ((DeviceConnections)this.Items.ConnectionManager).Connect(device, connection);
            return this.Add(device);
        }

        public void DeleteDevice(IDevice device)
        {
            lock (this.devices)
            {
                // Only removes the device from the list; ProjectManager.Open disconnects each
                // device before calling this.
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
