// Stand-in for WinUSBNet's USBDevice, USBDeviceInfo, USBDeviceDescriptor and USBInterface. The
// devices are not found on a bus: a test or example attaches them, each a GciDevice stand-in
// that answers GCI frames with a 2-byte FNV hash appended, or a device (a boot loader) whose
// answers are read as a byte stream.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MadWizard.WinUSBNet
{
    public class USBDeviceInfo
    {
        public string DevicePath { get; internal set; }
        internal string Guid;
        internal USBDeviceDescriptor Descriptor;
        internal UsbEndpoint Endpoint;
    }

    public class USBDeviceDescriptor
    {
        public string Manufacturer { get; internal set; }
        public string SerialNumber { get; internal set; }
        public string FullName => $"{Manufacturer} {Product}";
        public string Product { get; internal set; }
    }

    public class USBInterface
    {
        public byte Protocol { get; internal set; }
    }

    public class USBDevice : IDisposable
    {
        private static readonly List<USBDeviceInfo> Attached = new List<USBDeviceInfo>();

        public USBDevice(USBDeviceInfo deviceInfo)
        {
            lock (Attached)
            {
                if (!Attached.Contains(deviceInfo))
                    throw new USBException("device not attached: " + deviceInfo.DevicePath);
            }
            Descriptor = deviceInfo.Descriptor;
            Pipes = new[] { new USBPipe(deviceInfo.Endpoint, true), new USBPipe(deviceInfo.Endpoint, false) };
        }

        public USBDeviceDescriptor Descriptor { get; }
        public int ControlPipeTimeout { get; set; }
        public USBInterface[] Interfaces { get; } = { new USBInterface() };
        public USBPipe[] Pipes { get; }

        /// <summary> the attached devices of the interface class guid </summary>
        public static USBDeviceInfo[] GetDevices(string guid)
        {
            lock (Attached)
                return Attached.Where(info => string.Equals(info.Guid, guid, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary> plugs in a device of interface class guid whose GCI parameters come from parameterFile (stand-in only) </summary>
        public static USBDeviceInfo Attach(string guid, string manufacturer, string serialNumber, string parameterFile)
        {
            return Attach(guid, manufacturer, serialNumber, "GCI device", new HashedGciEndpoint(new GciDevice.GciDevice(parameterFile)));
        }

        /// <summary> plugs in a device of interface class guid that answers each transfer written with bytes read back as a stream (stand-in only) </summary>
        public static USBDeviceInfo Attach(string guid, string manufacturer, string serialNumber, Func<byte[], byte[]> answer)
        {
            return Attach(guid, manufacturer, serialNumber, "Boot loader", new StreamEndpoint(answer));
        }

        private static USBDeviceInfo Attach(string guid, string manufacturer, string serialNumber, string product, UsbEndpoint endpoint)
        {
            var info = new USBDeviceInfo
            {
                DevicePath = $@"\\?\usb#{guid}#{serialNumber}",
                Guid = guid,
                Descriptor = new USBDeviceDescriptor { Manufacturer = manufacturer, SerialNumber = serialNumber, Product = product },
                Endpoint = endpoint,
            };
            lock (Attached)
                Attached.Add(info);
            return info;
        }

        /// <summary> unplugs a device (stand-in only) </summary>
        public static void Detach(USBDeviceInfo info)
        {
            lock (Attached)
                Attached.Remove(info);
        }

        public void Dispose()
        {
        }
    }
}
