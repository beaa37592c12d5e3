// Stand-in for WinUSBNet's USBException: a WinUSB operation failed.
using System;

namespace MadWizard.WinUSBNet
{
    public class USBException : Exception
    {
        public USBException(string message)
            : base(message)
        {
        }
    }
}
