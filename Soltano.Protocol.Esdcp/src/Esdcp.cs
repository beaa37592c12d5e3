using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Soltano.Driver.Common;
using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;
using Soltano.Protocol.Ip;
using Soltano.Protocol.UdpIp;

namespace Soltano.Protocol.Esdcp
{
    /// <summary>
    /// ESDCP protocol driver.
    /// </summary>
    /// <seealso cref="Soltano.Protocol.UdpIp.ProtocolUdpIp" />
    public partial class Esdcp : ProtocolUdpIp
    {
        /// <summary>
        /// The receive esdcp configuration result
        /// </summary>
        private ReceiveEsdcpConfigResult _receiveEsdcpConfigResult;

        /// <summary>
        /// The esdcp requ remote port
        /// </summary>
        private const int EsdcpRequRemotePort = 3677;

        /// <summary>
        /// The esdcp requ local port
        /// </summary>
        private const int EsdcpRequLocalPort = 3678;


        /// <summary>
        /// The discover tx timeout
        /// </summary>
        private const int DiscoverTxTimeout = 10;

        /// <summary>
        /// The time a listener takes beyond its listen time to close
        /// </summary>
        private const int ListenerCloseTime = 1000;

        /// <summary>
        /// The time a listener thread takes to bind its socket, waited before a request is sent
        /// </summary>
        private const int ListenerStartTime = 200;

        /// <summary>
        /// The esdcp resp remote port
        /// </summary>
        private const int EsdcpRespRemotePort = 3677;

        /// <summary>
        /// The esdcp resp local port
        /// </summary>
        private const int EsdcpRespLocalPort = 3678;

        /// <summary>
        /// The identities
        /// </summary>
        private readonly Dictionary<IPAddress, byte[]> _identities = new Dictionary<IPAddress, byte[]>();



        /// <summary>
        /// Initializes a new instance of the <see cref="Esdcp" /> class.
        /// </summary>
        /// <param name="log">The log.</param>
        /// <param name="logMask">The log mask.</param>
        public Esdcp(ISoltanoLog log, LogCat logMask)
          : base(null, null, log, (logMask & ~LogCat.Options) | LogCat.PacketTxPayload | LogCat.PacketRxPayload)
        {
        }

        /// <summary>
        /// Structure to save result and message of thread which receives the answer messages on the ESCP protocol.
        /// </summary>
        private struct ReceiveEsdcpConfigResult
        {
            /// <summary>
            /// The message
            /// </summary>
            public KeyValuePair<IPEndPoint, byte[]> Message;

            /// <summary>
            /// The result
            /// </summary>
            public DriverResult Result;
        }
    }
}
