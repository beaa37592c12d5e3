/*
 * Collects the datagrams that reach a local endpoint during a fixed time, keeping the latest one
 * from each sender. Listen binds a socket with no receive timeout and starts an asynchronous
 * receive. OnReceive runs on a callback thread, stores each datagram in the shared _messages
 * dictionary and starts the next receive. After sleeping for the timeout, Listen closes the
 * socket, which makes the pending EndReceive throw ObjectDisposedException. OnReceive then signals
 * RxTerminatedEvent, and Listen waits up to 100 ms for that signal before returning the collected
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;
using Soltano.Protocol.Ip;
using Soltano.Logger.Contracts;

namespace Soltano.Protocol.UdpIp
{
    public class UdpListener
    {
        private readonly Dictionary<IPEndPoint,
                byte[]> _messages = new
                            Dictionary<IPEndPoint,
                                byte[]>();

        private UdpClient _listenClient;
        private IPEndPoint _target;

        private readonly ISoltanoLog _log;
        private readonly LogCat _logMask;
        /// <summary>
        /// Set by OnReceive when its receive chain ends, either because the socket was closed or
        /// because of another error; being auto-reset, each Set releases one wait.
        /// </summary>
        private AutoResetEvent RxTerminatedEvent;
        /// <summary>
        /// Makes a second Listen on this instance fail while one is running; it is cleared on both
        /// the normal and the exception return.
        /// </summary>
        private bool _listening;

        public UdpListener(ISoltanoLog log,
                           LogCat logMask)
        {
            _log = log;
            _logMask = logMask;
            RxTerminatedEvent = new AutoResetEvent(initialState:false);
        }

        public UdpResult Listen(IPEndPoint target,
                                IPEndPoint local,
                                int timeout,
                                IEnumerable<SocketOption> options = null)
        {
            if (_listening) {
                _log.ROn?.Abort("duplicated call",
                                ProtocolUdpIp.ErrorOperationInProgress,
                                _logMask,
                                LogCat.Protocol);
                return new UdpResult(new DriverResult(ProtocolUdpIp.ErrorOperationInProgress));
            }

            _listening = true;
            _log.RNeop?.Neop("enter",
                             target,
                             local,
                             timeout,
                             _logMask,
                             LogCat.Protocol);

            _listening = true;
            _target = target;
            // Messages of an earlier listen on this instance are not returned again.
            _messages.Clear();

            try {
                // A timeout of -1 disables the socket timeout, so only the Sleep below sets how
                // long the listen lasts.
                _listenClient = ProtocolUdpIp.PrepareClient(local:local,
                                                            timeout:-1,
                                                            options:options);
                StartListen();

                // The timeout is in milliseconds: 0 closes the socket almost at once, -1 sleeps
                // without end, and other negative values throw ArgumentOutOfRangeException, which
                // the catch below handles.
                Thread.Sleep(timeout);
                ProtocolUdpIp.CloseClient(_listenClient);
                // The result of the wait is not checked, so Listen goes on after at most 100 ms
                // even if the callback has not signalled yet.
                RxTerminatedEvent.WaitOne(100);
            }
            catch (Exception ex) {
                _log.ROn?.Catch("Abort",
                                local,
                                target,
                                ex.ToString(),
                                ex.HResult,
                                _logMask,
                                LogCat.Protocol);

                ProtocolUdpIp.CloseClient(_listenClient);
                _listening = false;
                return new UdpResult(new DriverResult(ex.HResult,
                                                      LanrovelExtErrorClass.OperatingSystem));
            }

            if (_log.StdReleased) {
                foreach (IPEndPoint ep in _messages.Keys)
                    _log.Std("RX",
                             ep.Address,
                             _messages[ep],
                             _logMask,
                             LogCat.Protocol);
            }

            _log.RNeop?.Neop("leave",
                             _messages.Count,
                             _logMask,
                             LogCat.Protocol);
            _listening = false;
            // The result holds _messages itself rather than a copy, so a later Listen on this
            // instance clears the dictionary that an earlier caller received.
            return new UdpResult(_messages);
        }

        private void StartListen()
        {
            _listenClient.BeginReceive(requestCallback:OnReceive,
                                       state:new object());
        }

        private void OnReceive(IAsyncResult asyncResult)
        {
            // _target only seeds the ref argument; EndReceive replaces it with the sender of the
            // datagram.
            var src = _target;
            try {
                byte[] dgram = _listenClient.EndReceive(asyncResult:asyncResult,
                                                        remoteEP:ref src);


                _log.RDbg?.Dbg("RX",
                               src,
                               dgram,
                               _logMask,
                               LogCat.Protocol);
                // A second datagram from the same sender endpoint replaces its first.
                _messages[src] = dgram;

                StartListen();
            }
            catch (ObjectDisposedException) {
                _log.RNeop?.Neop("stop on timeout",
                                 _messages.Count,
                                 _logMask,
                                 LogCat.Protocol);
                RxTerminatedEvent.Set();
            }
            catch (Exception ex) {
                // Any other failure also ends the chain without a new BeginReceive, so nothing
                // more is collected for the rest of the listen time.
                _log.ROn?.Catch(ex.ToString(),
                                ex.HResult,
                                _logMask,
                                LogCat.Protocol);
                RxTerminatedEvent.Set();
            }
        }
    }
}
