// Stand-in for WinUSBNet's USBDeviceInfo: a device found by USBDevice.GetDevices.
namespace MadWizard.WinUSBNet
{
    public class USBDeviceInfo
    {
        public string DevicePath { get; set; }
    }
}
