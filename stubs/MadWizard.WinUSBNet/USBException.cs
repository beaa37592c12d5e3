// Stand-in for WinUSBNet's USBException.
using System;

namespace MadWizard.WinUSBNet
{
    public class USBException : Exception
    {
        public USBException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
