using System.Collections.Generic;
using System.Net;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;

namespace Soltano.Protocol.UdpIp
{
    /// <summary>
    /// encapsulates the result of an UDP/IP transaction
    /// </summary>
    public class UdpResult : DriverResult
    {
        /// <summary>
        /// data transmitted from target to local
        /// </summary>
        public readonly List<byte> RxData;

        /// <summary>
        /// sending party 
        /// </summary>
        public readonly IPEndPoint ReceivedFrom;

        /// <summary>
        /// data received from targets after sniffing for certain time
        /// target-ep --> data
        /// </summary>
        public readonly Dictionary<IPEndPoint, byte[]> ListenResult;

        /// <summary>
        /// complete result issue from a driver 
        /// </summary>
        /// <param name="res">driver result</param>
        public UdpResult(DriverResult res)
            : base(res)
        {
            // Error results carry no payload, so RxData stays null and callers must check the
            // error before reading it.
            RxData = null;
        }

        /// <summary>
        /// a result indicating an error without internal data
        /// </summary>
        /// <param name="error">the driver error result</param>
        public UdpResult(DriverError error)
            : base(error)
        {
            RxData = null;
        }

        /// <summary>
        /// result indicating an error and associated class
        /// </summary>
        /// <param name="errorCode">the error code to be used</param>
        /// <param name="errorClass">the class to be associated</param>
        public UdpResult(uint errorCode,
                         LanrovelExtErrorClass errorClass = LanrovelExtErrorClass.Soltano)
            : base(errorCode,
                   errorClass)
        {
            RxData = null;
        }

        /// <summary>
        /// result indicating an error and associated class
        /// </summary>
        /// <param name="errorCode">the error code to be used</param>
        /// <param name="errorClass">the class to be associated</param>
        public UdpResult(int errorCode,
                         LanrovelExtErrorClass errorClass = LanrovelExtErrorClass.Soltano)
            : base(errorCode,
                   errorClass)
        {
            RxData = null;
        }

        /// <summary>
        /// provides the receive data
        /// </summary>
        /// <param name="rxData">list of bytes received</param>
        public UdpResult(List<byte> rxData)
        {
            // Data-only result; ReceivedFrom and ListenResult remain null.
            RxData = rxData;
        }

        /// <summary>
        /// provides the receive data and the sender ep
        /// </summary>
        /// <param name="rxData">list of bytes received</param>
        /// <param name="receivedFrom">sender ep</param>
        public UdpResult(List<byte> rxData,
                         IPEndPoint receivedFrom)
        {
            // Single-datagram result from Receive, keeping the sender so callers can tell which
            // device answered a broadcast.
            RxData = rxData;
            ReceivedFrom = receivedFrom;
        }

        /// <summary>
        /// provides a dictionary containing all sniffed telegrams until timeout
        /// </summary>
        /// <param name="rxData">sniffed telegrams result</param>
        public UdpResult(Dictionary<IPEndPoint,
                             byte[]> rxData)
        {
            // Listen result only; RxData and ReceivedFrom are left null, and each sender endpoint
            // maps to one datagram.
            ListenResult = rxData;
        }
    } // class UdpResult
} // namespace Soltano.Protocol.UdpIp
