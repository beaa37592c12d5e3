// Stand-in for a USB device whose answers are read as a byte stream (a boot loader): each transfer
// written is answered at once, and a read takes as much of the answers as it asks for, leaving the
// rest for the next read.
using System;
using System.Collections.Generic;
using System.Threading;

namespace MadWizard.WinUSBNet
{
    internal class StreamEndpoint : UsbEndpoint
    {
        private readonly Func<byte[], byte[]> _answer;
        private readonly Queue<byte> _sent = new Queue<byte>();

        internal StreamEndpoint(Func<byte[], byte[]> answer)
        {
            _answer = answer;
        }

        internal override void Receive(byte[] frame)
        {
            var answer = _answer(frame);
            lock (_sent)
            {
                foreach (var b in answer ?? new byte[0])
                    _sent.Enqueue(b);
                Monitor.PulseAll(_sent);
            }
        }

        internal override int Send(byte[] buffer, int offset, int length, int timeout, CancellationToken abort)
        {
            var deadline = timeout == Timeout.Infinite ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(timeout);
            lock (_sent)
            {
                while (_sent.Count == 0)
                {
                    abort.ThrowIfCancellationRequested();
                    if (DateTime.UtcNow > deadline)
                        throw new TimeoutException("no answer within " + timeout + " ms");
                    Monitor.Wait(_sent, 50);
                }
                var count = Math.Min(length, _sent.Count);
                for (var i = 0; i < count; i++)
                    buffer[offset + i] = _sent.Dequeue();
                return count;
            }
        }
    }
}
