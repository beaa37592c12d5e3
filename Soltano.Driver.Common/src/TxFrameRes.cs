using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;

namespace Soltano.Driver.Common
{
    /// <summary>
    /// represents the result of a driver function for trasmitting a message or frame. 
    /// </summary>
    public class TxFrameRes : DriverResult
    {
        /// <summary>
        /// number of bytes successfully sent on the given link/protocol. A result of zero indicates buffer overflow
        /// </summary>
        public uint Size { get; }

        /// <summary>
        /// Initializes a new instance of the class TxFrameRes according to a successful transmission.
        /// </summary>
        /// <param name="sent">number of bytes sent over the link/protocol in this transmission</param>
        public TxFrameRes(uint sent)
        {
            // A Size of zero on a success result signals a buffer overflow, not an empty send.
            Size = sent;
        }

        /// <summary>
        /// Initializes a new instance of the class TxFrameRes according to error conditions.
        /// </summary>
        /// <param name="res">given result from following operation.</param>
        public TxFrameRes(DriverResult res) : base(res) { }

        /// <summary>
        /// Initializes a new instance of the class TxFrameRes according to error conditions.
        /// </summary>
        /// <param name="errCode">error code as unsigned integer value</param>
        /// <param name="errClass">error class.</param>
        public TxFrameRes(uint errCode, LanrovelExtErrorClass errClass) : base(errCode, errClass) { }

        /// <summary>
        /// Initializes a new instance of the class TxFrameRes according to error conditions.
        /// </summary>
        /// <param name="errCode">error code</param>
        /// <param name="errClass">error class.</param>
        public TxFrameRes(int errCode, LanrovelExtErrorClass errClass) : base(errCode, errClass) { }
    }
}
