// Stand-in for WinUSBNet's USBPipe and USBPipePolicy: the bulk OUT pipe hands frames to the
// attached device, the bulk IN pipe returns its answers.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MadWizard.WinUSBNet
{
    public class USBPipePolicy
    {
        /// <summary> the longest a transfer waits, in ms (0: no limit) </summary>
        public int PipeTransferTimeout { get; set; }
        public bool ShortPacketTerminate { get; set; }
    }

    public class USBPipe
    {
        private readonly UsbEndpoint _endpoint;
        private CancellationTokenSource _abort = new CancellationTokenSource();

        internal USBPipe(UsbEndpoint endpoint, bool isIn)
        {
            _endpoint = endpoint;
            IsIn = isIn;
        }

        public bool IsIn { get; }
        public bool IsOut => !IsIn;
        public int MaximumPacketSize => 64;
        public USBPipePolicy Policy { get; } = new USBPipePolicy();

        public void Write(byte[] buffer) => _endpoint.Receive(buffer);

        /// <summary> ends the pending transfers with a USBException </summary>
        public void Abort()
        {
            _abort.Cancel();
            _abort = new CancellationTokenSource();
        }

        public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            var token = _abort.Token;
            var timeout = Policy.PipeTransferTimeout == 0 ? Timeout.Infinite : Policy.PipeTransferTimeout;
            // a thread of its own: a read waits for the device, which must not hold up the pool
            var read = Task.Factory.StartNew(() => _endpoint.Send(buffer, offset, count, timeout, token), TaskCreationOptions.LongRunning);
            if (callback != null)
                read.ContinueWith(done => callback(done));
            return read;
        }

        public int EndRead(IAsyncResult asyncResult)
        {
            try
            {
                return ((Task<int>)asyncResult).Result;
            }
            catch (AggregateException e)
            {
                throw new USBException("read failed", e.InnerException);
            }
        }

        public IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback userCallback, object stateObject)
        {
            var frame = new byte[count];
            Array.Copy(buffer, offset, frame, 0, count);
            var write = Task.Run(() => Write(frame));
            if (userCallback != null)
                write.ContinueWith(done => userCallback(done));
            return write;
        }

        public void EndWrite(IAsyncResult asyncResult) => ((Task)asyncResult).Wait();
    }
}
