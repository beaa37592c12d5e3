using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;

namespace Soltano.Protocol.Gci
{
    public class EvaluateGetSegmSizeRespRes : DriverResult
    {
        public uint SegmSize { get; }

        /// <summary>
        /// The segment size read. A value with the top bit set is no segment size but one of the
        /// driver's error codes (0xDDE1....), as the size check passes it, and makes an error result.
        /// </summary>
        public EvaluateGetSegmSizeRespRes(uint segmSize) : base((segmSize & 0x80000000u) != 0 ? segmSize : LSD.Good)
        {
            if (Success)
                SegmSize = segmSize;
        }

        public EvaluateGetSegmSizeRespRes(uint errorCode, LanrovelExtErrorClass errorClass) : base(errorCode, errorClass) { }
    }
}
