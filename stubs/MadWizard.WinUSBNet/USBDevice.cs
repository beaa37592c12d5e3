// Stand-in for WinUSBNet's USBDevice. WinUSB exists only on Windows, so no device is ever found here.
using System;

namespace MadWizard.WinUSBNet
{
    public class USBDevice : IDisposable
    {
        public USBDevice(USBDeviceInfo deviceInfo)
        {
            throw new USBException("WinUSB device " + deviceInfo.DevicePath + " cannot be opened: WinUSB is not available.");
        }

        public int ControlPipeTimeout { get; set; }

        public USBPipe[] Pipes { get; } = new USBPipe[0];

        /// <summary>The WinUSB devices of the interface; there are none without WinUSB.</summary>
        public static USBDeviceInfo[] GetDevices(string interfaceGuid)
        {
            return new USBDeviceInfo[0];
        }

        public void Dispose()
        {
        }
    }
}
