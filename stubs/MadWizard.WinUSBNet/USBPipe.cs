// Stand-in for WinUSBNet's USBPipe: a pipe of an open device, which cannot exist without WinUSB.
using System;

namespace MadWizard.WinUSBNet
{
    public class USBPipe
    {
        private USBPipe()
        {
        }

        public bool IsIn { get; }

        public bool IsOut { get; }

        public void Abort()
        {
        }

        public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            throw new USBException("WinUSB is not available.");
        }

        public int EndRead(IAsyncResult asyncResult)
        {
            throw new USBException("WinUSB is not available.");
        }

        public IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            throw new USBException("WinUSB is not available.");
        }

        public void EndWrite(IAsyncResult asyncResult)
        {
            throw new USBException("WinUSB is not available.");
        }
    }
}
