using System;
using System.Threading;

namespace Soltano.Protocol.Gci
{
    /// <summary>
    /// A GCI message: a 28-byte header and the data area after it, little-endian.
    /// Header: byte 0 message type (0 request, 1 response), byte 1 service id, byte 2 GMQ (0x80 MOM,
    /// 0x40 error), byte 3 transaction id, bytes 4-7 length of the frame after byte 7, then P0 to P4
    /// as UInt32. P0 holds the state in its bytes 0-1 and the GCI data type in byte 2.
    /// </summary>
    public class GciFrame
    {
        private const int HeaderSize = 28;
        private static int _lastTid;
        private byte[] _frame;

        /// <summary> a request of the service with the next transaction id </summary>
        public GciFrame(GciSvcId svcId)
        {
            _frame = new byte[HeaderSize];
            _frame[1] = (byte)svcId;
            _frame[3] = (byte)Interlocked.Increment(ref _lastTid);
            BitConverter.GetBytes(HeaderSize - 8).CopyTo(_frame, 4);
        }

        /// <summary> a received frame </summary>
        public GciFrame(byte[] frame)
        {
            _frame = frame;
        }

        public int Size => _frame.Length;
        public byte Gmq => _frame[2];
        public uint State => GetUshortFromParameter(0, 0);
        public byte DataType => GetByteFromParameter(0, 2);
        public uint P1 => GetUintFromParameter(1);
        public uint P2 => GetUintFromParameter(2);

        public uint P3
        {
            get => GetUintFromParameter(3);
            set => BitConverter.GetBytes(value).CopyTo(_frame, Offset(3, 0));
        }

        public uint P4
        {
            get => GetUintFromParameter(4);
            set => BitConverter.GetBytes(value).CopyTo(_frame, Offset(4, 0));
        }

        /// <summary> the frame as sent </summary>
        public byte[] ToBytes() => _frame;

        /// <summary> the data area, null when the frame has none </summary>
        public byte[] GetData()
        {
            if (Size <= HeaderSize)
                return null;
            var data = new byte[Size - HeaderSize];
            Array.Copy(_frame, HeaderSize, data, 0, data.Length);
            return data;
        }

        public void SetData(byte[] data)
        {
            Array.Resize(ref _frame, HeaderSize + data.Length);
            data.CopyTo(_frame, HeaderSize);
            BitConverter.GetBytes(_frame.Length - 8).CopyTo(_frame, 4);
        }

        public void SetByteOfParameter(int parameter, int position, byte value) => _frame[Offset(parameter, position)] = value;

        public void SetUshortOfParameter(int parameter, int position, ushort value) =>
            BitConverter.GetBytes(value).CopyTo(_frame, Offset(parameter, position));

        public byte GetByteFromParameter(int parameter, int position) => _frame[Offset(parameter, position)];

        public ushort GetUshortFromParameter(int parameter, int position) => BitConverter.ToUInt16(_frame, Offset(parameter, position));

        public uint GetUintFromParameter(int parameter) => BitConverter.ToUInt32(_frame, Offset(parameter, 0));

        public byte[] GetBytesFromParameter(int parameter)
        {
            var bytes = new byte[4];
            Array.Copy(_frame, Offset(parameter, 0), bytes, 0, 4);
            return bytes;
        }

        private static int Offset(int parameter, int position) => 8 + 4 * parameter + position;
    }
}
