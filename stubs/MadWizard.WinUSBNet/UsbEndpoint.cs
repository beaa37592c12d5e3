// Stand-in for the far end of WinUSB's bulk pipes: the device attached, which takes what the OUT
// pipe writes and gives what the IN pipe reads.
using System.Threading;

namespace MadWizard.WinUSBNet
{
    internal abstract class UsbEndpoint
    {
        /// <summary> a transfer written to the device </summary>
        internal abstract void Receive(byte[] frame);

        /// <summary> what the device sends, into buffer; throws on abort (OperationCanceledException) or timeout </summary>
        internal abstract int Send(byte[] buffer, int offset, int length, int timeout, CancellationToken abort);
    }
}
