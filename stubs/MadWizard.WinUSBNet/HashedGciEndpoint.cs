// Stand-in for the USB side of a Lanrovel device: GCI frames carry a 2-byte hash, FNV-1a over
// the frame folded from 32 to 16 bits; frames with a wrong hash are dropped unanswered.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace MadWizard.WinUSBNet
{
    internal class HashedGciEndpoint : UsbEndpoint
    {
        private readonly GciDevice.GciDevice _device;
        private readonly BlockingCollection<byte[]> _answers = new BlockingCollection<byte[]>();

        internal HashedGciEndpoint(GciDevice.GciDevice device)
        {
            _device = device;
        }

        /// <summary> a frame from the host: answered when its hash is right </summary>
        internal override void Receive(byte[] frame)
        {
            var length = frame.Length - 2;
            if (length < 0 || !Hash(frame, length).SequenceEqual(frame.Skip(length)))
                return;
            var answer = _device.Answer(frame.Take(length).ToArray());
            if (answer != null)
                _answers.Add(answer.Concat(Hash(answer, answer.Length)).ToArray());
        }

        /// <summary> the next answer into buffer, as much as fits; throws on abort (OperationCanceledException) or timeout </summary>
        internal override int Send(byte[] buffer, int offset, int length, int timeout, CancellationToken abort)
        {
            if (!_answers.TryTake(out var answer, timeout, abort))
                throw new TimeoutException("no answer within " + timeout + " ms");
            var count = Math.Min(length, answer.Length);
            Array.Copy(answer, 0, buffer, offset, count);
            return count;
        }

        private static byte[] Hash(byte[] data, int length)
        {
            var hash = 2166136261u;
            for (var i = 0; i < length; i++)
                hash = (hash ^ data[i]) * 16777619u;
            return BitConverter.GetBytes((ushort)((hash >> 16) ^ hash));
        }
    }
}
