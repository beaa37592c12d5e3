using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;

namespace Soltano.Protocol.Gci
{
    /// <summary> An encoded request, or why it could not be encoded. </summary>
    public class GenerateRqstRes : DriverResult
    {
        private readonly GciFrame _frame;

        public GenerateRqstRes(GciFrame frame)
        {
            _frame = frame;
        }

        public GenerateRqstRes(uint errorCode, LanrovelExtErrorClass errorClass = LanrovelExtErrorClass.Soltano) : base(errorCode, errorClass) { }

        public GenerateRqstRes(DriverResult result) : base(result) { }

        /// <summary> the request bytes, null on error </summary>
        public byte[] Rqst() => _frame?.ToBytes();
    }
}
