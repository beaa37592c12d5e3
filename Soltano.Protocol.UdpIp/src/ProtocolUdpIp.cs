/*
 * Sends and receives single UDP datagrams, opening a fresh socket for each operation and closing
 * it before returning. Transmit and Receive both get their socket from PrepareClient, bound to the
 * caller's local endpoint with the given timeout. They turn timeouts, socket errors and other
 * exceptions into UdpResult values instead of throwing. Receive also checks that the reply came
 * from the expected endpoint unless a broadcast address is involved. Listen hands off to a new
 * UdpListener, which gathers datagrams from any sender for a fixed time, and Connect refuses
 * because UDP has no connection to open.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Soltano.Driver.Common;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;
using Soltano.Protocol.Ip;
using Soltano.Logger.Contracts;

namespace Soltano.Protocol.UdpIp
{
    public class ProtocolUdpIp : ProtocolIp
    {
        /// <summary>
        /// Error codes returned in a UdpResult with the Soltano error class; this one is internal
        /// so UdpListener can report a second Listen on a busy instance with the same code.
        /// </summary>
        internal const uint ErrorOperationInProgress = 0xDDE11005;
        /// <summary>
        /// Returned by Transmit when the socket reports SocketError.TimedOut, in place of the
        /// operating system code.
        /// </summary>
        private const uint ErrorSendTimeout = 0xDDE11812;
        /// <summary>
        /// Returned by Receive when the socket reports SocketError.TimedOut, in place of the
        /// operating system code.
        /// </summary>
        private const uint ErrorReceiveTimeout = 0xDDE11811;
        /// <summary>
        /// Returned by Receive when the sender of the reply differs from the expected target.
        /// </summary>
        private const uint ErrorUnexpectedAddress = 0xDDE11801;

        /// <summary>
        /// prepare UDP/IP protocol handler
        /// </summary>
        /// <param name="linkParent">parent the link belongs to</param>
        /// <param name="configData">configuration for this link if it differs</param>
        /// <param name="log">logging interface class</param>
        /// <param name="logMask">logging mask</param>
        public ProtocolUdpIp(LinkCommon linkParent,
                             Dictionary<string,
                                 string> configData,
                             ISoltanoLog log,
                             LogCat logMask)
            : base(linkParent:linkParent,
                   configData:configData,
                   log:log,
                   logMask:logMask |
                           LogCat.UDP)
        {
            // The mask passed to the base call already has LogCat.UDP ORed in, so this handler's
            // logging also falls under the UDP category.
            log.RNeop?.Neop("enter/leave",
                            logMask,
                            LogCat.Protocol);
        }

        /// <summary>
        /// connect is not supported by the connection-free UDP channel
        /// </summary>
        /// <param name="timeout">connect timeout</param>
        /// <returns>operation result</returns>
        public override DriverResult Connect(int timeout = 0)
        {
            // Connect always fails here: it logs and returns ErrorOperationInProgress without
            // touching a socket, whatever the timeout.
            Log.RDbg?.Dbg("ERROR: invalid call, connection-free protocol",
                          ErrorOperationInProgress,
                          LogMask,
                          LogCat.Protocol);

            return new DriverResult(ErrorOperationInProgress);
        }

        /// <summary>
        /// prepare client
        /// </summary>
        /// <param name="local">local endpoint</param>
        /// <param name="timeout">timeout to be applied to the client</param>
        /// <param name="options">client options</param>
        /// <returns>udp client</returns>
        public static UdpClient PrepareClient(EndPoint local,
                                              int timeout,
                                              IEnumerable<SocketOption> options = null)
        {
            // Broadcast is enabled so Transmit may address a broadcast endpoint, and
            // ExclusiveAddressUse is false so the local port is not claimed exclusively. The
            // parameterless UdpClient creates an IPv4 socket, so local has to be an IPv4 endpoint
            // for Bind to succeed.
            var client
                  = new
                      UdpClient {
                                    EnableBroadcast = true,
                                    ExclusiveAddressUse = false
                                };

            // Options are applied before Bind because some socket options, such as address reuse,
            // only take effect when set before binding; a null list applies none.
            if (options != null) {
                foreach (SocketOption so in options)
                    so.Set(client.Client);
            }

            // Timeouts are in milliseconds and bound only the synchronous Send and Receive calls.
            // A value of 0 or -1 means no limit; Listen passes -1 and ends its wait with its own
            // timer.
            client.Client.SendTimeout = timeout;
            client.Client.ReceiveTimeout = timeout;
            // Bind is the last step, and any exception it throws goes straight to the caller. A
            // local endpoint with port 0 lets the system choose a free port.
            client.Client.Bind(localEP:local);

            return client;
        }

        /// <summary>
        /// transmit a datagram 
        /// </summary>
        /// <param name="local">ep of local point</param>
        /// <param name="target">target end point</param>
        /// <param name="txData">data to be transmitted</param>
        /// <param name="timeout">timeout to be used</param>
        /// <param name="options">an optional list of options to be applied to socket</param>
        /// <returns>transaction result</returns>
        public UdpResult Transmit(IPEndPoint local,
                                  IPEndPoint target,
                                  byte[] txData,
                                  int timeout,
                                  ICollection<SocketOption> options = null)
        {
            Log.RNeop?.Neop("enter",
                            local,
                            target,
                            options?.Count ?? 0,
                            txData,
                            timeout,
                            LogMask,
                            LogCat.Protocol);

            // PrepareClient runs outside the try below, so a failing option or bind reaches the
            // caller as an exception rather than as a UdpResult.
            var client = PrepareClient(local:local,
                                       timeout:timeout,
                                       options:options);

            // Send blocks for at most SendTimeout milliseconds.
            try {
                client.Send(dgram:txData,
                            bytes:txData.Length,
                            endPoint:target);
            }
            catch (SocketException sx) {
                // Only a timeout becomes the module's own ErrorSendTimeout; every other socket
                // failure keeps its OS error code.
                if (sx.SocketErrorCode == SocketError.TimedOut) {
                    Log.ROn?.Abort("timeout",
                                   local,
                                   target,
                                   timeout,
                                   sx.ErrorCode,
                                   ErrorSendTimeout,
                                   LogMask,
                                   LogCat.Protocol);

                    // Each return path in this method closes the client first, so no socket stays
                    // open after the call.
                    CloseClient(client);
                    return new UdpResult(errorCode:ErrorSendTimeout,
                                         errorClass:LanrovelExtErrorClass.Soltano);
                }

                Log.ROn?.Catch("Abort",
                               local,
                               target,
                               sx.ErrorCode,
                               sx.ToString(),
                               LogMask,
                               LogCat.Protocol);

                CloseClient(client);

                // The socket error code is passed on unchanged, and the OperatingSystem class
                // marks it as not being a Soltano code.
                return new UdpResult(new DriverResult(sx.ErrorCode,
                                                      LanrovelExtErrorClass.OperatingSystem));
            }
            catch (Exception ex) {
                Log.ROn?.Catch("Abort",
                               local,
                               target,
                               ex.ToString(),
                               ex.HResult,
                               LogMask,
                               LogCat.Protocol);

                CloseClient(client);

                // Non-socket exceptions are reported by their HResult under the OperatingSystem
                // class. For example, a null txData throws a NullReferenceException at
                // txData.Length.
                return new UdpResult(new DriverResult(ex.HResult,
                                                      LanrovelExtErrorClass.OperatingSystem));
            }

            Log.RStd?.Std("leave, TX",
                          local,
                          target,
                          txData,
                          local,
                          LogMask,
                          LogCat.Protocol);

            CloseClient(client);
            // After a completed send, the result wraps a new DriverError and carries no RxData or
            // sender.
            return new UdpResult(new DriverError());
        }

        /// <summary>
        /// receive a UDP/IP datagram after having transmitted a command
        /// </summary>
        /// <param name="target">expected remote end point</param>
        /// <param name="local">local EP</param>
        /// <param name="timeout">timeout to use</param>
        /// <param name="options">socket options</param>
        /// <returns>the received message result</returns>
        public UdpResult Receive(IPEndPoint target,
                                 IPEndPoint local,
                                 int timeout,
                                 ICollection<SocketOption> options = null)
        {
            Log.RNeop?.Neop("enter",
                            target,
                            local,
                            timeout,
                            LogMask,
                            LogCat.Protocol);

            // A new socket is bound to local on each call, so the reply has to arrive while this
            // call is waiting. The call blocks for up to timeout milliseconds, or without limit
            // when timeout is 0 or -1.
            var client = PrepareClient(local:local,
                                       timeout:timeout,
                                       options:options);

            // src starts as target only to supply the ref argument; Receive overwrites it with the
            // actual sender's address and port.
            IPEndPoint src = target;
            byte[] recvData;

            try {
                recvData = client.Receive(remoteEP:ref src);
            }
            catch (SocketException sx) {
                // As in Transmit, only SocketError.TimedOut maps to a Soltano code, here
                // ErrorReceiveTimeout.
                if (sx.SocketErrorCode == SocketError.TimedOut) {
                    Log.ROn?.Abort("timeout",
                                   target,
                                   local,
                                   timeout,
                                   sx.ErrorCode,
                                   ErrorReceiveTimeout,
                                   LogMask,
                                   LogCat.Protocol);

                    CloseClient(client);
                    return new UdpResult(errorCode:ErrorReceiveTimeout,
                                         errorClass:LanrovelExtErrorClass.Soltano);
                }

                Log.ROn?.Catch("Abort",
                               target,
                               local,
                               sx.ErrorCode,
                               sx.ToString(),
                               LogMask,
                               LogCat.Protocol);

                CloseClient(client);

                return new UdpResult(new DriverResult(sx.ErrorCode,
                                                      LanrovelExtErrorClass.OperatingSystem));
            }
            catch (Exception ex) {
                Log.ROn?.Catch("Abort",
                               target,
                               local,
                               ex.ToString(),
                               LogMask,
                               LogCat.Protocol);

                CloseClient(client);

                return new UdpResult(new DriverResult(ex.HResult,
                                                      LanrovelExtErrorClass.OperatingSystem));
            }

            if (!IsBroadcast(target.Address) && !IsBroadcast(src.Address)) {
                if (!src.Equals(target)) {
                    Log.ROn?.Abort("unexpected address",
                                   src,
                                   target,
                                   local,
                                   ErrorUnexpectedAddress,
                                   LogMask,
                                   LogCat.Protocol);

                    CloseClient(client);
                    return new UdpResult(errorCode:ErrorUnexpectedAddress,
                                         errorClass:LanrovelExtErrorClass.Soltano);
                }
            }

            Log.RStd?.Std("leave, RX",
                          src,
                          target,
                          local,
                          recvData,
                          client.Client.LocalEndPoint,
                          LogMask,
                          LogCat.Protocol);

            CloseClient(client);
            // The datagram is copied into a new List<byte> and returned together with src, which
            // may differ from target when a broadcast was involved.
            return new UdpResult(new List<byte>(collection:recvData),
                                 src);
        }

        /// <summary>
        /// listens for UDP/IP traffic for a given time
        /// </summary>
        /// <param name="target">remote EP used as initial sender address</param>
        /// <param name="local">local EP to be used on connection</param>
        /// <param name="timeout">the time to sniff</param>
        /// <param name="options">socket specific options regarding datagrams</param>
        /// <returns>the received messages</returns>
        public UdpResult Listen(IPEndPoint target,
                                IPEndPoint local,
                                int timeout,
                                ICollection<SocketOption> options = null)
        {
            // A new UdpListener is created on every call, so each Listen gets its own socket and
            // message dictionary. The call blocks for the full timeout.
            UdpListener server = new UdpListener(Log,
                                                 LogMask);
            return server.Listen(target:target,
                                 local:local,
                                 timeout:timeout,
                                 options:options);
        }

        /// <summary>
        /// close the udpClient
        /// </summary>
        /// <param name="client">target client</param>
        public static void CloseClient(UdpClient client)
        {
            // Accepts null and swallows any exception from disposing, so calling it in the catch
            // paths cannot replace the result being returned with a new exception.
            if (client != null) {
                try {
                    client.Dispose();
                    client.Close();
                }
                catch (Exception) {
                    // errors on closing the client are ignored
                } // try 
            } // if
        } // end of func. CloseClient
    }
}
