/*
 * Implements the channel side of the worker: it opens a channel that ties a client to a driver,
 * closes it again, and forwards scan and device-configuration requests to that channel's driver.
 * Each public entry point logs first and then validates the client handle. For an existing channel
 * it next resolves the channel from the client and channel handles, and only after that calls into
 * the driver. Failures come back as result objects carrying an Error instead of exceptions, and a
 * catch block turns any thrown exception into such a result. Opening scans the shared
 * _openedChannels registry under a lock, so a repeated open of the same driver id by the same
 * client returns the existing handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Soltano.Driver.Contracts;
using Soltano.Logger;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;
using Soltano.Service.Worker.Contracts;

namespace Soltano.Service.Worker
{
    /// <summary>
    /// The service for communication with SOLTANO interface i.e. Open/Close channel, create/manage connections
    /// </summary>
    public partial class SoltanoServerWorker : ISoltanoServerWorker
    {
        #region private fields

        /// <summary>
        /// Each mask ORs the worker category with one subsystem flag, and call sites OR in further
        /// flags such as LogCat.Api. A log entry therefore carries the worker category together
        /// with the subsystem it concerns.
        /// </summary>
        private const LogCat LogMask = LogCat.Worker;
        private const LogCat LogMaskChan = LogMask | LogCat.Channel;
        private const LogCat LogMaskCli = LogMask | LogCat.Client;
        private const LogCat LogMaskConn = LogMask | LogCat.Connection;
        private const LogCat LogMaskDrv = LogMask | LogCat.Driver;
        private const LogCat LogMaskMoni = LogMask | LogCat.Monitoring;
        private const LogCat LogMaskRw = LogMask | LogCat.ReadWrite;

        private const int SimulatedLifetimeEventCycle = 1000;
        private const int ReadPerDriverThreadTimeout = 20000;
        private const int WritePerDriverThreadTimeout = 20000;
        private const uint MonitoringDeadbandPerMillDefault = 0u;

        /// <summary>
        /// Every call through the R-prefixed members (ROn, RStd, RNeop, RSync) uses ?., so when
        /// such a member is null the whole call is skipped, including building its arguments.
        /// </summary>
        private readonly Logging _log;
        private ISoltanoServiceInterface _serviceInterface;

        /// <summary>
        /// Each counter is incremented before its lock is taken, and the value is passed to every
        /// Sync log entry of that acquisition. This lets the Locking, Locked and Unlocked entries
        /// of one acquisition be matched. Being bytes, the counters wrap from 255 back to 0, so
        /// they only tell nearby acquisitions apart.
        /// </summary>
        private byte _openedChannelsLockCnt;
        private byte _registeredClientsLockCnt;
        private byte _connectionsLockCnt;
        private byte _loadedDriversLockCnt;
        private byte _readResultsPerDriverLockCnt;
        private byte _readResultsPerClientLockCnt;
        private byte _writeResultsPerDriverLockCnt;

        /// <summary>
        /// These two are internal rather than private, which lets code elsewhere in the assembly
        /// increment them when numbering its own lock acquisitions.
        /// </summary>
        internal byte MonitoringGroupsLockCnt;
        internal byte MonitoringResultsLockCnt;

        private uint _monitoringDeadbandPerMill;

        #endregion

        /// <summary>
        /// Open a communication channel with according to request.IdDriver to communication interface.
        /// This kernel service is client which requests connections for kernel.
        /// </summary>
        /// <param name="request">The request addressing a client and containing the data to be handled</param>
        /// <returns>HandleResult</returns>
        public HandleResult OpenChannel(OpenChannelRequest request)
        {
            // The outer try covers the validation and logging that run before the inner try. For
            // example, a null request fails at request.IdDriver and is caught here with the same
            // handling as the inner catch.
            try
            {
                // The id check runs before the enter log and before client validation. An empty or
                // null driver id is therefore rejected without resolving the client at all.
                if (string.IsNullOrEmpty(request.IdDriver))
                {
                    _log.ROn?.Abort(
                            $"invalid channel ID",
                            request.HandleClient,
                            3722510341u,
                            LogMaskChan,
                            LogCat.Api);

                    return new HandleResult(
                            new Error(3722510341u, 4096u));
                }

                _log.RStd?.Std(
                        $"enter",
                        request.HandleClient,
                        request.IdDriver,
                        LogMaskChan,
                        LogCat.Api);

                // Any channel work requires a client handle that resolves. The returned error uses
                // the same code that is written to the log.
                if (GetClientAndSetLifetimeEvent(
                        request.HandleClient).Failed)
                {
                    _log.ROn?.Abort(
                            $"invalid client",
                            request.HandleClient,
                            3722510337u,
                            LogMaskChan,
                            LogCat.Api | LogCat.Client);

                    return new HandleResult(
                            new Error(3722510337u, 4096u));
                }

                try
                {
                    // A zero handle means no match was found. A nonzero handle means this client
                    // already has a channel for this driver id; that handle is returned as the
                    // result and no second driver connection is made.
                    var r = CheckChannelDuplicate(request);

                    if (r.Handle != 0)
                    {
                        _log.RStd?.Std(
                                $"duplicate",
                                request.HandleClient,
                                request.IdDriver,
                                r.Handle,
                                LogMaskChan,
                                LogCat.Api);

                        return r;
                    }

                    // A null Driver marks a failed connection, and the error that ConnectToDriver
                    // supplies is passed to the caller unchanged.
                    var d = ConnectToDriver(request);

                    if (d.Driver == null)
                    {
                        _log.ROn?.On(
                                $"connect failed",
                                request.HandleClient,
                                request.IdDriver,
                                r.Handle,
                                LogMaskChan,
                                LogCat.Api | LogCat.Driver);

                        return new HandleResult(d.Error);
                    }

                    // The channel records the connected driver, the requested id, the driver's own
                    // name and the owning client. RegisterChannel produces the handle the caller
                    // receives, and its error code is written in the leave entry.
                    r = RegisterChannel(new Channel(
                            d.Driver,
                            request.IdDriver,
                            d.Driver.Name,
                            request.HandleClient,
                            _log));

                    _log.ROn?.On(
                            $"leave",
                            request.HandleClient,
                            r.Handle,
                            d.Driver.Name,
                            r.Error.ErrorCode,
                            LogMaskChan,
                            LogCat.Api);

                    return r;
                }
                catch (Exception exc)
                {
                    // The exception's HResult is cast to uint to form the error code. For example,
                    // -2147467259 becomes 2147500037.
                    _log.ROn?.Catch("ABORT", exc.ToString(), exc.HResult, LogMaskDrv, LogCat.Api);

                    return new HandleResult(
                            new Error((uint)exc.HResult, 1u));
                }
            }
            catch (Exception exc)
            {
                _log.ROn?.Catch("ABORT", exc.ToString(), exc.HResult, LogMaskDrv, LogCat.Api);

                return new HandleResult(
                        new Error((uint)exc.HResult, 1u));
            }
        }

        /// <summary>
        /// Close a communication channel between the kernel and the SOLTANO.
        /// The client will request the closing of a communication channel when the communication to SOLTANO was finished.
        /// </summary>
        /// <param name="request">The request addressing a channel and containing the data to be handled</param>
        /// <returns>ServerResult</returns>
        public ServerResult CloseChannel(CloseChannelRequest request)
        {
            // The steps run in this order: validate the client, resolve the channel, close its
            // connections, close the driver, unregister. Each failure returns early, leaving the
            // later steps undone.
            try
            {
                _log.RStd?.Std(
                        $"enter",
                        request.HandleClient,
                        request.HandleChannel,
                        LogMaskChan,
                        LogCat.Api);

                if (GetClientAndSetLifetimeEvent(
                        request.HandleClient).Failed)
                {
                    _log.ROn?.Abort(
                            $"invalid client",
                            request.HandleClient,
                            3722510337u,
                            LogMaskChan,
                            LogCat.Api | LogCat.Client);

                    return new ServerResult(
                            new Error(3722510337u, 4096u));
                }

                // The channel is looked up by both the client handle and the channel handle. On
                // failure that lookup result is wrapped unchanged into the ServerResult.
                var r = GetChannel(request.HandleClient,
                        request.HandleChannel);

                if (r.Failed)
                {
                    _log.ROn?.Abort(
                            $"invalid channel",
                            request.HandleClient,
                            request.HandleChannel,
                            r.Error.ErrorCode,
                            LogMaskChan,
                            LogCat.Api);

                    return new ServerResult(r);
                }

                // Connections are closed before the driver. If this fails, reported as "connection
                // in use", the driver stays open and the channel stays registered.
                var sr = CloseConnections(r.Channel);

                if (sr.Failed)
                {
                    _log.ROn?.Abort(
                            $"connection in use",
                            request.HandleClient,
                            request.HandleChannel,
                            sr.Error.ErrorCode,
                            LogMaskChan,
                            LogCat.Api);

                    return new ServerResult(sr);
                }

                // The driver is found again through the channel's Id, which is the driver id given
                // when the channel was opened, not through the channel's own Driver reference.
                var d = GetDriver(
                        r.Channel.Id);

                if (d.Success)
                {
                    _log.RNeop?.Neop(
                            $"close driver",
                            r.Channel.Name,
                            d.Driver.Name,
                            LogMaskChan,
                            LogCat.Api | LogCat.Driver);

                    d.Driver.Close();
                }
                else
                {
                    _log.ROn?.Abort(
                            $"invalid driver",
                            request.HandleClient,
                            r.Channel.Name,
                            3722510342u,
                            LogMaskChan,
                            LogCat.Api | LogCat.Driver);

                    return new HandleResult(
                            new Error(3722510342u, 4096u));
                }

                // The channel is unregistered only after its driver has been closed, so a failed
                // driver lookup leaves the channel in the registry.
                UnregisterChannel(request.HandleChannel);

                _log.ROn?.On(
                        $"leave",
                        request.HandleClient,
                        request.HandleChannel,
                        d.Driver.Name,
                        LogMaskChan,
                        LogCat.Api);

                // A ServerResult built without an Error is the success result.
                return new ServerResult();
            }
            catch (Exception exc)
            {
                _log.ROn?.Catch("ABORT", exc.ToString(), exc.HResult, LogMaskDrv, LogCat.Api);

                return new ServerResult(
                        new Error((uint)exc.HResult, 1u));
            }
        }

        /// <summary>
        /// This kernel service scans for the connections that are available
        /// with the use of the driver of a channel.
        /// </summary>
        /// <param name="request">The request addressing a channel and containing the data to be handled</param>
        /// <returns>ScanResult</returns>
        public ScanResult Scan(
                ScanRequest request)
        {
            try
            {
                _log.RStd?.Std(
                        $"enter",
                        request.HandleClient,
                        request.HandleChannel,
                        request.ConfigData,
                        LogMaskChan,
                        LogCat.Api);

                if (GetClientAndSetLifetimeEvent(
                        request.HandleClient).Failed)
                {
                    _log.ROn?.Abort(
                            $"invalid client",
                            request.HandleClient,
                            3722510337u,
                            LogMaskChan,
                            LogCat.Api | LogCat.Client);

                    return new ScanResult(
                            new Error(3722510337u, 4096u));
                }

                var c = GetChannel(
                        request.HandleClient,
                        request.HandleChannel);

                if (c.Failed)
                {
                    _log.ROn?.Abort(
                            $"invalid channel",
                            request.HandleClient,
                            request.HandleChannel,
                            c.Error.ErrorCode,
                            LogMaskChan,
                            LogCat.Api);

                    return new ScanResult(c);
                }

                // An empty or whitespace-only ConfigData is replaced with "all" before the driver
                // is called. The request object itself is changed, so the caller sees "all"
                // afterwards.
                if (string.IsNullOrWhiteSpace(
                        request.ConfigData))
                {
                    request.ConfigData = "all";
                }

                var r = c.Channel.Driver.Scan(
                        request.ConfigData);

                // Logging after the scan depends on two levels. A failure is logged whenever
                // OnReleased is set, while a successful scan is logged, entry by entry plus a
                // leave line, only when NeopReleased is also set. With only OnReleased set, a
                // successful scan writes nothing here.
                if (_log.OnReleased)
                {
                    if (r.Success)
                    {
                        if (_log.NeopReleased)
                        {
                            // AvailableConnections is enumerated twice, once by this loop and once
                            // by Count() in the leave entry.
                            foreach (var ai in r.AvailableConnections)
                            {
                                _log.Neop(ai, LogMaskChan, LogCat.Api | LogCat.Connection);
                            }

                            _log.Neop(
                                    $"leave",
                                    request.HandleClient,
                                    c.Channel.Name,
                                    c.Channel.Driver.Name,
                                    r.AvailableConnections.Count(),
                                    r.Error.ErrorCode,
                                    LogMaskChan,
                                    LogCat.Api | LogCat.Connection);
                        }
                    }
                    else
                    {
                        // The 0 fills the position that holds the connection count in the success
                        // entry, because no count applies on failure.
                        _log.Abort(
                                request.HandleClient,
                                c.Channel.Name,
                                c.Channel.Driver.Name,
                                0,
                                r.Error.ErrorCode,
                                LogMaskChan,
                                LogCat.Api);
                    }
                }

                // The driver's result, success or failure, is returned as-is.
                return r;
            }
            catch (Exception exc)
            {
                _log.ROn?.Catch("ABORT", exc.ToString(), exc.HResult, LogMaskDrv, LogCat.Api);

                return new ScanResult(
                        new Error((uint)exc.HResult, 1u));
            }
        }

        /// <summary>
        /// This kernel service scans for the connections that are available
        /// with the use of the driver of a channel. If there are comma separated
        /// device properties provided this method as well returns the available properties for this connection.
        /// </summary>
        /// <param name="request">The request addressing a channel and containing the data to be handled</param>
        /// <returns>ScanResultExtended</returns>
        public ScanResultExtended ScanExtended(
                ScanRequest request)
        {
            try
            {
                _log.RStd?.Std(
                        $"enter",
                        request.HandleClient,
                        request.HandleChannel,
                        request.ConfigData,
                        LogMaskChan,
                        LogCat.Api);

                if (GetClientAndSetLifetimeEvent(
                        request.HandleClient).Failed)
                {
                    _log.ROn?.Abort(
                            $"invalid client",
                            request.HandleClient,
                            3722510337u,
                            LogMaskChan,
                            LogCat.Api | LogCat.Client);

                    return new ScanResultExtended(
                            new Error(3722510337u, 4096u));
                }

                var c = GetChannel(
                        request.HandleClient,
                        request.HandleChannel);

                if (c.Failed)
                {
                    _log.ROn?.Abort(
                            $"invalid channel",
                            request.HandleClient,
                            request.HandleChannel,
                            c.Error.ErrorCode,
                            LogMaskChan,
                            LogCat.Api);

                    return new ScanResultExtended(c);
                }

                if (string.IsNullOrWhiteSpace(
                        request.ConfigData))
                {
                    request.ConfigData = "all";
                }

                // This follows the same path as Scan, but only the number of Entries is logged and
                // there is no per-entry logging.
                var r = c.Channel.Driver.ScanExtended(
                        request.ConfigData);

                if (_log.OnReleased)
                {
                    if (r.Success)
                    {
                        if (_log.NeopReleased)
                        {
                            _log.Neop(
                                    $"leave",
                                    request.HandleClient,
                                    c.Channel.Name,
                                    c.Channel.Driver.Name,
                                    r.Entries.Count(),
                                    r.Error.ErrorCode,
                                    LogMaskChan,
                                    LogCat.Api | LogCat.Connection);
                        }
                    }
                    else
                    {
                        _log.Abort(
                                request.HandleClient,
                                c.Channel.Name,
                                c.Channel.Driver.Name,
                                0,
                                r.Error.ErrorCode,
                                LogMaskChan,
                                LogCat.Api);
                    }
                }

                return r;
            }
            catch (Exception exc)
            {
                _log.ROn?.Catch("ABORT", exc.ToString(), exc.HResult, LogMaskDrv, LogCat.Api);

                return new ScanResultExtended(
                        new Error((uint)exc.HResult, 1u));
            }
        }

        /// <summary>
        /// This kernel service configures a device via direct access with the use of a driver.
        /// </summary>
        /// <param name="request">The request addressing a channel and containing the data to be handled</param>
        /// <returns>ServerResult</returns>
        public ServerResult ConfigureDevice(
                ConfigureDeviceRequest request)
        {
            // This follows the same client and channel validation as the scan methods, but
            // ConfigData goes to the driver as given, without the "all" default.
            try
            {
                _log.RStd?.Std(
                        $"enter",
                        request.HandleClient,
                        request.HandleChannel,
                        LogMaskChan,
                        LogCat.Api);

                if (GetClientAndSetLifetimeEvent(
                        request.HandleClient).Failed)
                {
                    _log.ROn?.Abort(
                            $"invalid client",
                            request.HandleClient,
                            3722510337u,
                            LogMaskChan,
                            LogCat.Api | LogCat.Client);

                    return new ScanResultExtended(
                            new Error(3722510337u, 4096u));
                }

                var c = GetChannel(
                        request.HandleClient,
                        request.HandleChannel);

                if (c.Failed)
                {
                    _log.ROn?.Abort(
                            $"invalid channel",
                            request.HandleClient,
                            request.HandleChannel,
                            c.Error.ErrorCode,
                            LogMaskChan,
                            LogCat.Api);

                    return new ScanResultExtended(c);
                }

                var r = c.Channel.Driver.ConfigureDevice(
                        request.ConfigData);

                // These log calls go straight to _log without the OnReleased/NeopReleased checks
                // that Scan uses.
                if (r.Success)
                {
                    _log.Neop(
                            $"leave",
                            request.HandleClient,
                            c.Channel.Name,
                            c.Channel.Driver.Name,
                            r.Error.ErrorCode,
                            LogMaskChan,
                            LogCat.Api | LogCat.Connection);
                }
                else
                {
                    _log.Abort(
                            request.HandleClient,
                            c.Channel.Name,
                            c.Channel.Driver.Name,
                            r.Error.ErrorCode,
                            LogMaskChan,
                            LogCat.Api);
                }

                // The driver's ServerResult is returned whether or not it succeeded.
                return r;
            }
            catch (Exception exc)
            {
                _log.ROn?.Catch("ABORT", exc.ToString(), exc.HResult, LogMaskDrv, LogCat.Api);

                return new ServerResult(
                        new Error((uint)exc.HResult, 1u));
            }
        }

        #region private

        /// <summary>
        /// Looks for a channel already opened by the same client for the same driver id. It returns
        /// that channel's handle, or 0 when there is none, and OpenChannel uses 0 to mean "proceed
        /// with a new channel". The same driver id opened by a different client does not match.
        /// </summary>
        private HandleResult CheckChannelDuplicate(OpenChannelRequest request)
        {
            // The counter is incremented before the lock is taken, so the Locking entry carries
            // the number of this attempt.
            var lockCnt = ++_openedChannelsLockCnt;

            _log.RSync?.Sync(SyncSteps.Locking, "_openedChannels", _openedChannels.GetHashCode(), lockCnt);

            lock (_openedChannels)
            {
                _log.RSync?.Sync(SyncSteps.Locked, "_openedChannels", _openedChannels.GetHashCode(), lockCnt);

                // The match needs both the driver id and the client handle to be equal. The first
                // matching entry wins.
                foreach (var e in _openedChannels.Entries)
                {
                    if (request.IdDriver == e.Id &&
                            request.HandleClient == e.HandleClient)
                    {
                        // A duplicate open is logged at error level, even though the caller gets
                        // the existing handle back as a result.
                        _log.ROn?.Error($"leave, duplicated call", request.HandleClient, e.Name, e.Handle, 0, LogMaskChan);

                        // The Unlocked entry is written while the lock is still held, and the
                        // return that follows releases the lock as it leaves the lock block.
                        _log.RSync?.Sync(SyncSteps.Unlocked, "_openedChannels", _openedChannels.GetHashCode(), lockCnt);

                        return new HandleResult(e.Handle);
                    }
                }
            }

            _log.RSync?.Sync(SyncSteps.Unlocked, "_openedChannels", _openedChannels.GetHashCode(), lockCnt);

            // 0 serves as the "no existing channel" value, so it can never stand for a real
            // channel handle in OpenChannel's duplicate check.
            return new HandleResult(0);
        }

        #endregion
    }
}
