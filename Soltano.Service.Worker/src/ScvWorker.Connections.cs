/*
 * Opens and closes client connections on driver channels, one at a time or in batches. A single
 * open checks the client, which also sets its lifetime event, then returns an existing duplicate,
 * resolves the channel, connects the driver and registers a Connection. A single close also checks
 * the client, then resolves connection and channel, disconnects the driver and only then
 * unregisters. The batch methods start one thread per item that runs the single-item method, and
 * each thread adds its result to a dictionary owned by that call under a lock. The caller joins
 * the threads in input order, so results come back in request order whatever order the threads
 * finish in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lanrovel.SOLTANO.Reference;
using Soltano.Logger;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;
using Soltano.Driver.Contracts;

namespace Soltano.Service.Worker
{
    public partial class SoltanoServerWorker
    {
        /// <summary>
        /// The client check runs before everything else, so a valid client's lifetime event is set
        /// even when a later step fails.
        /// </summary>
        public HandleResult OpenConnection(OpenConnectionRequest request)
        {
            try
            {
                _log.RStd?.Std("enter", request.HandleClient, request.HandleChannel, request.IdConnection, LogCat.ScWrkrConn, LogCat.Api);

                // Lifetime: 1. getClient 2. set lifetime event
                if (GetClientAndSetLifetimeEvent(request.HandleClient).Failed)
                {
                    _log.ROn?.Abort("invalid client", request.HandleClient, (uint)ErrorCode.SoltanoClntHandNvalid, LogCat.ScWrkrConn, LogCat.ApiClnt);
                    return new HandleResult(new Error((uint)ErrorCode.SoltanoClntHandNvalid, (uint)SvrResult.ServerError));
                }

                // A nonzero Handle is taken as an existing connection for this request. It is
                // returned as is, with no driver connect and no new registration.
                var retConn = CheckConnectionDuplicate(request);
                if (retConn.Handle != 0u)
                {
                    _log.RStd?.Std("duplicate", request.HandleClient, request.IdConnection, retConn.Handle, LogCat.ScWrkrChnl, LogCat.Api);
                    return retConn;
                }

                // This overload already maps any channel failure to SoltanoDrvrHandNvalid, so this
                // branch only logs again and rebuilds the same error.
                var retChnl = GetChannel(request);
                if (retChnl.Failed)
                {
                    _log.ROn?.Abort("invalid channel", request.HandleClient, request.HandleChannel, (uint)ErrorCode.SoltanoDrvrHandNvalid, LogCat.ScWrkrConn, LogCat.ApiChnl);
                    return new HandleResult(new Error((uint)ErrorCode.SoltanoDrvrHandNvalid, (uint)SvrResult.ServerError));
                }

                if (ConnectToDriver(request, retChnl).Failed)
                {
                    // This logs SoltanoConnStNotIdle while the returned error carries
                    // SoltanoDrvrHandNvalid, so the log and the caller see different codes.
                    _log.ROn?.Abort("invalid driver", request.HandleClient, request.HandleChannel, request.IdConnection, retChnl.Channel.Driver.Name, (uint)ErrorCode.SoltanoConnStNotIdle, LogCat.ScWrkrConn, LogCat.ApiDrvr);
                    return new HandleResult(new Error((uint)ErrorCode.SoltanoDrvrHandNvalid, (uint)SvrResult.ServerError));
                }

                _log.RNeop?.Neop("driver connected", request.HandleClient, request.HandleChannel, request.IdConnection, retChnl.Channel.Driver.Name, LogCat.ScWrkrConn, LogCat.Api);

                // The Connection is created and registered only after the driver connect
                // succeeded, so a failed connect leaves nothing registered.
                var remoteConnection = new Connection(retChnl.Channel.Handle, request.IdConnection, request.HandleClient, _log);

                retConn = RegisterConnection(request, remoteConnection);

                _log.ROn?.On("leave", request.HandleClient, request.HandleChannel, retChnl.Channel.Driver.Name, request.IdConnection, retConn.Handle, LogCat.ScWrkrConn, LogCat.Api);

                return retConn;
            }
            catch (Exception ex)
            {
                _log.ROn?.Catch("ABORT", ex.ToString(), ex.HResult, LogCat.ScWrkr, LogCat.Api);
                // The HResult is cast to uint without a SvrResult part, so a negative HResult
                // wraps around; for example, -1 becomes 4294967295.
                return new HandleResult(new Error((uint)ex.HResult));
            }
        }

        /// <summary>
        /// Opens each request on its own thread and collects the results in request order. A null
        /// list gives SoltanoArgNull and no results. An empty list gives an empty result set.
        /// </summary>
        public OpenConnectionsResult OpenConnections(OpenConnectionsRequest request)
        {
            // A null list is rejected before anything is logged or started. In that case the
            // result carries no per-item list.
            if (request.ConnRequests == null)
            {
                _log.ROn?.Abort("invalid parameters", request.HandleClient, null, (uint)ErrorCode.SoltanoArgNull, LogCat.ScWrkrConn, LogCat.Api);
                return new OpenConnectionsResult(new Error((uint)ErrorCode.SoltanoArgNull, (uint)SvrResult.ServerError), null);
            }

            // The list is reused if it already is one; otherwise it is copied once. This way both
            // loops below see the same items in the same order, and a lazy sequence is not
            // enumerated twice.
            var connRequs = (request.ConnRequests as IList<OpenConnectionRequest>) ?? request.ConnRequests.ToList();

            _log.RNeop?.Neop("enter", request.HandleClient, connRequs.Count, LogCat.ScWrkrConn, LogCat.Api);

            // Keyed by request. A request equal to an earlier one makes Add throw
            // ArgumentException after the earlier threads have already started.
            var dictThreads = new Dictionary<OpenConnectionRequest, Thread>();
            // Each call has its own result map, so overlapping batch calls keep theirs apart.
            var openConnThreadResults = new Dictionary<OpenConnectionRequest, HandleResult>();

            foreach (var connRequest in connRequs)
            {
                // The foreach variable is a fresh variable on each pass, so each lambda captures
                // its own request. Every thread runs at the caller's current priority.
                var thread = new Thread(() => OpenConnThreadMethod(connRequest, openConnThreadResults))
                {
                    Priority = Thread.CurrentThread.Priority
                };

                dictThreads.Add(connRequest, thread);

                thread.Start();
            }

            var connResults = new List<OpenSingleConnectionResult>();

            var errCount = 0;
            foreach (var connRequest in connRequs)
            {
                // After Join returns, that thread's Add has finished. Because OpenConnection turns
                // exceptions from its body into results, the lookup below finds an entry.
                dictThreads[connRequest].Join();

                // The lock is still needed, because other threads may be adding to the same
                // dictionary at this moment.
                lock (openConnThreadResults)
                {
                    var connResult = new OpenSingleConnectionResult(openConnThreadResults[connRequest], connRequest);
                    connResults.Add(connResult);

                    if (connResult.Failed)
                    {
                        _log.ROn?.Error(connRequest.IdConnection, connResult.Error.ErrorCode, LogCat.ScWrkrConn, LogCat.Api);
                        errCount++;
                    }
                }
            }

            var connsResult = new OpenConnectionsResult(connResults);
            _log.ROn?.On("leave", request.HandleClient, connRequs.Count, errCount, connsResult.Error.ErrorCode, LogCat.ScWrkrConn, LogCat.Api);

            return connsResult;
        }

        /// <summary>
        /// There is no try/catch here. In the batch path, CloseConnThreadMethod supplies one.
        /// </summary>
        public ServerResult CloseConnection(CloseConnectionRequest request)
        {
            _log.RNeop?.Neop("enter", request.HandleClient, request.HandleConnection, LogCat.ScWrkrConn, LogCat.Api);

            // Lifetime: 1. getClient 2. set lifetime event
            if (GetClientAndSetLifetimeEvent(request.HandleClient).Failed)
            {
                _log.ROn?.Abort("invalid client", request.HandleClient, (uint)ErrorCode.SoltanoClntHandNvalid, LogCat.ScWrkrConn, LogCat.ApiClnt);
                return new ServerResult(new Error((uint)ErrorCode.SoltanoClntHandNvalid, (uint)SvrResult.ServerError));
            }

            var retConn = GetConnection(request.HandleClient, request.HandleConnection);
            if (retConn.Failed)
            {
                _log.ROn?.Abort("invalid connection", request.HandleClient, request.HandleConnection, retConn.Error.ErrorCode, LogCat.ScWrkrConn, LogCat.Api);
                // The lookup's own error is passed through, unlike the open path, which replaces
                // channel errors with one code.
                return new ServerResult(retConn);
            }

            var retChnl = GetChannel(request.HandleClient, retConn.Connection.HandleChannel);
            if (retChnl.Failed)
            {
                _log.ROn?.Abort("invalid channel", retConn.Connection.HandleChannel, retChnl.Error.ErrorCode, LogCat.ScWrkrConn, LogCat.ApiChnl);
                return new ServerResult(retChnl);
            }

            // The driver is addressed by the connection's Id, not by its handle. A failed
            // disconnect returns the driver's result and leaves the connection registered.
            var result = retChnl.Channel.Driver.Disconnect(retConn.Connection.Id);
            if (result.Failed)
            {
                _log.ROn?.Abort(
                    "driver disconnect failed",
                    request.HandleClient,
                    retChnl.Channel.Name,
                    retConn.Connection.Id,
                    result.Error.ErrorCode,
                    LogCat.ScWrkrConn,
                    LogCat.ApiDrvr);

                return result;
            }

            // Unregistering happens only after a successful disconnect, so a registered handle
            // always has a driver connection that was not reported closed.
            UnregisterConnection(request.HandleClient, request.HandleConnection);

            _log.ROn?.On("leave", request.HandleClient, request.HandleConnection, retChnl.Channel.Name, retConn.Connection.Id, result.Error.ErrorCode, LogCat.ScWrkrConn, LogCat.Api);

            return result;
        }

        public CloseConnectionsResult CloseConnections(CloseConnectionRequests request)
        {
            if (request.HandleConnections == null)
            {
                _log.ROn?.Abort("invalid parameters", request.HandleClient, null, (uint)ErrorCode.SoltanoArgNull, LogCat.ScWrkrConn, LogCat.Api);
                return new CloseConnectionsResult(new Error((uint)ErrorCode.SoltanoArgNull, (uint)SvrResult.ServerError), null);
            }

            // The same single copy as in OpenConnections keeps both loops in step over one fixed
            // list.
            var connHandles = (request.HandleConnections as IList<uint>) ?? request.HandleConnections.ToList();

            _log.RNeop?.Neop("enter", request.HandleClient, connHandles.Count, LogCat.ScWrkrConn, LogCat.Api);

            // Keyed by handle. A handle repeated in the input makes Add throw after the earlier
            // threads have started.
            var dictThreads = new Dictionary<uint, Thread>();
            var dictRequests = new Dictionary<uint, CloseConnectionRequest>();
            // Each call has its own result map, like the open-results map.
            var closeConnThreadResults = new Dictionary<CloseConnectionRequest, ServerResult>();

            foreach (var connHandle in connHandles)
            {
                // Each thread gets a new request object. This object is the key in the results
                // map, and dictRequests maps the handle back to it.
                var threadRequ = new CloseConnectionRequest { HandleClient = request.HandleClient, HandleConnection = connHandle };
                var thread = new Thread(() => CloseConnThreadMethod(threadRequ, closeConnThreadResults))
                {
                    Priority = Thread.CurrentThread.Priority
                };

                dictThreads.Add(connHandle, thread);
                dictRequests.Add(connHandle, threadRequ);

                thread.Start();
            }

            var connResults = new List<CloseSingleConnectionResult>();

            var errCount = 0;
            foreach (var connHandle in connHandles)
            {
                // Join before reading makes sure the thread has added its entry, a failure of
                // CloseConnection included.
                dictThreads[connHandle].Join();

                lock (closeConnThreadResults)
                {
                    var threadRequ = dictRequests[connHandle];
                    // Only the Error of each close result is kept, together with the request that
                    // produced it.
                    var connResult = new CloseSingleConnectionResult(closeConnThreadResults[threadRequ].Error, threadRequ);
                    connResults.Add(connResult);
                    if (connResult.Failed)
                    {
                        _log.ROn?.Error(connHandle, connResult.Error.ErrorCode, LogCat.ScWrkrConn, LogCat.Api);
                        errCount++;
                    }
                }
            }

            var connsResult = new CloseConnectionsResult(connResults);
            _log.ROn?.On("leave", request.HandleClient, connHandles.Count, errCount, connsResult.Error.ErrorCode, LogCat.ScWrkrConn, LogCat.Api);

            return connsResult;
        }

        /// <summary>
        /// Runs on a batch thread. Add is done under the lock because the dictionary is shared by
        /// every thread of the same batch call.
        /// </summary>
        private void OpenConnThreadMethod(OpenConnectionRequest request, Dictionary<OpenConnectionRequest, HandleResult> openConnThreadResults)
        {
            var result = this.OpenConnection(request);

            lock (openConnThreadResults)
            {
                openConnThreadResults.Add(request, result);
            }
        }

        /// <summary>
        /// Any exception from CloseConnection is turned into a result here, so the entry is always
        /// added and the joining loop can read it.
        /// </summary>
        private void CloseConnThreadMethod(CloseConnectionRequest request, Dictionary<CloseConnectionRequest, ServerResult> closeConnThreadResults)
        {
            ServerResult result;
            try
            {
                result = this.CloseConnection(request);
            }
            catch (Exception ex)
            {
                // As OpenConnection does, an exception becomes an error result carrying its HResult.
                _log.ROn?.Catch("ABORT", ex.ToString(), ex.HResult, LogCat.ScWrkr, LogCat.Api);
                result = new ServerResult(new Error((uint)ex.HResult));
            }

            lock (closeConnThreadResults)
            {
                closeConnThreadResults.Add(request, result);
            }
        }

        /// <summary>
        /// Wraps the channel lookup and replaces whatever error it returns with SoltanoDrvrHandNvalid,
        /// so the caller sees one uniform code for any channel failure.
        /// </summary>
        private GetChannelResult GetChannel(OpenConnectionRequest rqst)
        {
            // The two arguments select the (client, channel) overload, not this method, so this is
            // not a recursive call.
            var retChnl = this.GetChannel(rqst.HandleClient, rqst.HandleChannel);
            if (retChnl.Failed)
            {
                _log.ROn?.Abort("invalid channel", rqst.HandleClient, rqst.HandleChannel, (uint)ErrorCode.SoltanoDrvrHandNvalid, LogCat.ScWrkrConn, LogCat.ApiChnl);
                return new GetChannelResult(new Error((uint)ErrorCode.SoltanoDrvrHandNvalid, (uint)SvrResult.ServerError));
            }

            _log.RNeop?.Neop("got driver", retChnl.Channel.Driver.Name, LogCat.ScWrkrConn);

            return retChnl;
        }
    }
}
