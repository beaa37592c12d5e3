/*
 * Defines the contract for one device link: single and batch parameter reads and writes, connect,
 * disconnect and bus reconnect, sending and receiving raw frames with timeouts, and checking
 * whether an error code counts as a connection error.
 */
using System;
using System.Collections.Generic;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;
using Soltano.Logger.Contracts;

namespace Soltano.Driver.Common
{
    public interface ILinkCommon : IDisposable
    {
        /// <summary>
        /// Settable count; LinkCommon starts it at 1 on construction and leaves any further
        /// counting to callers.
        /// </summary>
        uint ReferenceCnt { get; set; }
        DrvReadParameterResult ReadParameter(DrvParameter parameter, bool force = false);
        DrvWriteParameterResult WriteParameter(DrvWriteParameterRequest valuePerParameter);
        DrvReadParametersResult ReadParameters(IEnumerable<DrvParameter> parameters);
        DrvWriteParametersResult WriteParameters(ICollection<DrvWriteParameterRequest> valuesPerParameters);
        DriverResult Connect();
        DriverResult Disconnect();
        DriverResult ReconnectBus();
        bool IsConnectionError(uint errCode);
        TxFrameRes TransmitRqstFrame(byte[] data, int timeout);
        RxFrameRes ReceiveRespFrame(uint bufferSize, int timeout);
    }
}
