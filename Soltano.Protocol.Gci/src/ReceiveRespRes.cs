using Soltano.Driver.Contracts;

namespace Soltano.Protocol.Gci
{
    /// <summary> A whole response as received, or why none was. </summary>
    public class ReceiveRespRes : DriverResult
    {
        private readonly byte[] _data;

        public int Size { get; }

        public ReceiveRespRes(DriverResult result) : base(result) { }

        public ReceiveRespRes(byte[] data, int size)
        {
            _data = data;
            Size = size;
        }

        public byte[] ReceivedData() => _data;
    }
}
