using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;

namespace Soltano.Protocol.Gci
{
    public class AnalyseInitialRespFrameRes : DriverResult
    {
        /// <summary> the response's length field: its size less the first 8 bytes </summary>
        public int Size { get; }

        public AnalyseInitialRespFrameRes(int length)
        {
            Size = length;
        }

        public AnalyseInitialRespFrameRes(uint errorCode, LanrovelExtErrorClass errorClass) : base(errorCode, errorClass) { }
    }
}
