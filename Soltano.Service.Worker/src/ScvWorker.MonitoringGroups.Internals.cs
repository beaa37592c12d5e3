/*
 * Implements the monitoring-group operations of the server worker: changing a group's refresh
 * cycle, checking client and group handles, adding and removing monitoring parameters, purging the
 * entries tied to one connection, and collecting a group's updated results. Entry points first
 * check the client, which also sets its lifetime event, and then the group, through
 * GetClientAndGroupAndSetLifetimeEvent. They take the group's GroupLock before changing the group.
 * Failures come back as result objects rather than exceptions: known cases use fixed codes paired
 * with 4096u, and caught exceptions become their HResult cast to uint. Where locks nest, the order
 * is MonitoringGroups, then GroupLock, then MonitoringEntries.
 */
namespace Soltano.Service.Worker
{
    using Soltano.Logger.Contracts;
    using static Soltano.Logger.Contracts.F;
    using Soltano.Logger;
    using Soltano.Service.Contracts;
    using Soltano.Service.Worker.Contracts;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    /// <summary>
    /// the soltano service worker: monitoring groups part
    /// </summary>
    public partial class SoltanoServerWorker: ISoltanoServerWorker
    {
        /// <summary>
        /// set refresh times of monitoring groups
        /// </summary>
        /// <param name="request">Request to set refresh rate of monitoring group</param>
        /// <returns>error code</returns>
        public ServerResult SetMonitoringGroupRefreshTime(SetMonitoringGroupRefreshTimeRequest request)
        {
            // The outer try covers validation and logging as well as the locked update, so any
            // exception that escapes still yields a ServerResult carrying the exception's HResult.
            try
            {
                _log.RStd?.Std(@"enter", request.HandleClient, request.HandleGroup, request.RefreshTime, LD, MI, Soltano.Logger.Contracts.F.Service);
                // A failed lookup is returned unchanged, so the caller sees the error chosen by
                // the client or group check (for example 0xDDE10001u for an unknown client).
                var mg = GetClientAndGroupAndSetLifetimeEvent(request.HandleClient, request.HandleGroup);
                if (mg.Failed)
                {
                    _log.ROn?.Abort(request.HandleClient, request.HandleGroup, mg.Error.ErrorCode, LD, MI, Soltano.Logger.Contracts.F.Service);
                    return mg;
                }

                var group = mg.MonitoringGroup;
                // The counter is raised before the lock is taken and only tags the Before, After
                // and Leave sync log entries so they can be paired for this acquisition.
                var mglCnt = ++group.GroupLockCnt;
                _log.RSync?.Sync(SyncSteps.SyncBefore, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), mglCnt, Soltano.Logger.Contracts.F.Service);
                lock (group.GroupLock)
                {
                    _log.RSync?.Sync(SyncSteps.SyncAfter, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), mglCnt, Soltano.Logger.Contracts.F.Service);
                    try
                    {
                        // RefreshTime is read as milliseconds, so a request value of 250 gives a
                        // cycle of 0.25 seconds; if the conversion throws, the inner catch reports
                        // it.
                        group.RefreshCycle = TimeSpan.FromMilliseconds(request.RefreshTime);
                        // The refresh request is made under the same GroupLock as the cycle
                        // change, so no other GroupLock holder can see the new cycle without the
                        // refresh having been requested.
                        group.SetImmediateRefresh(this);
                    }
                    catch (Exception ex)
                    {
                        _log.ROn?.Abort(ex.ToString(), LD, MI, Soltano.Logger.Contracts.F.Service);
                        // This path returns from inside the lock block, so the leave entry is
                        // logged here; the lock is released on return and the log call after the
                        // block is not reached.
                        _log.RSync?.Sync(SyncSteps.SyncLeaveOk, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), mglCnt, Soltano.Logger.Contracts.F.Service);
                        return new ServerResult(new Error((uint)ex.HResult));
                    }
                }
                _log.RSync?.Sync(SyncSteps.SyncLeaveOk, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), mglCnt, Soltano.Logger.Contracts.F.Service);
                _log.ROn?.On(@"leave", request.HandleClient, request.HandleGroup, request.RefreshTime, LD, MI, Soltano.Logger.Contracts.F.Service);
                return new ServerResult();
            }
            catch (Exception ex)
            {
                _log.ROn?.Abort(ex.ToString(), LD, MI, Soltano.Logger.Contracts.F.Service);
                return new ServerResult(new Error((uint)ex.HResult));
            }
        }
        
        /// <summary>
        /// wrapper for <see cref="GetClientAndSetLifetimeEvent(uint)"/> and <see cref="GetMonitoringGroup(uint, uint)"/>
        /// </summary>
        /// <param name="clientHandle">the client handle</param>
        /// <param name="groupHandle">the group handle</param>
        /// <returns><see cref="GetMonitoringGroupResult"/></returns>

        private GetMonitoringGroupResult GetClientAndGroupAndSetLifetimeEvent(uint clientHandle, uint groupHandle)
        {
            // Only the Failed flag of the client lookup is used, so every client failure becomes
            // the fixed code 0xDDE10001u whatever the underlying error was.
            if (GetClientAndSetLifetimeEvent(clientHandle).Failed)
            {
                _log.ROn?.Abort(@"invalid client", clientHandle, groupHandle, 0xDDE10001u, LD, MI, Soltano.Logger.Contracts.F.Service);
                return new GetMonitoringGroupResult(new Error(0xDDE10001u, 4096u));
            }

            // Unlike the client check, a failed group lookup is passed through with its own error
            // code, and it is only logged here.
            var r = GetMonitoringGroup(clientHandle, groupHandle);
            if (r.Failed) _log.ROn?.Abort(@"invalid group", clientHandle, groupHandle, r.Error.ErrorCode, LD, MI, Soltano.Logger.Contracts.F.Service);
            return r;
        }

        /// <summary>
        /// helper to call <see cref="MonitoringGroup.Add(uint, uint, Parameter)"/> with error handling
        /// </summary>
        /// <param name="clientHandle">the client handle</param>
        /// <param name="group">the monitoring group</param>
        /// <param name="parameter">the parameter</param>
        /// <returns>the result encoded in the <see cref="HandleResult"/>'s error field,
        ///          or the monitoring entry's handle if successfully added</returns>

        private HandleResult AddMonitoringParameterInternal(uint clientHandle, MonitoringGroup group, Parameter parameter)
        {
            _log.RNeop?.Neop(@"enter", clientHandle, group.Handle, parameter.Id, LD, MI, Soltano.Logger.Contracts.F.Service);
            // The connection is found from the client and the parameter's HandleConnection; if
            // that fails, its error is carried over into the HandleResult and the group is not
            // touched.
            var connectionResult = GetConnection(clientHandle, parameter.HandleConnection);
            if (connectionResult.Failed)
            {
                _log.ROn?.Abort(@"invalid connection", clientHandle, group.Handle, parameter.HandleConnection, connectionResult.Error.ErrorCode, LD, MI, Soltano.Logger.Contracts.F.Service);
                return new HandleResult(connectionResult);
            }

            HandleResult r;
            try
            {
                // group.Add receives the connection's HandleChannel, not the connection handle; on
                // success r.Handle holds the handle of the new monitoring entry.
                r = new HandleResult(group.Add(clientHandle, connectionResult.Connection.HandleChannel, parameter));
                if (r.Success)
                {
                    _log.ROn?.On(@"leave", clientHandle, group.Handle, $@"{connectionResult.Connection.Id}/{parameter.Id}", r.Handle, LD, MI, Soltano.Logger.Contracts.F.Service);
                }
                else
                {
                    // A refusal from Add is not an exception: it is logged with the combined
                    // connection/parameter id and returned as r with its error.
                    _log.ROn?.Abort(clientHandle, group.Handle, $@"{connectionResult.Connection.Id}/{parameter.Id}", r.Error.ErrorCode, LD, MI, Soltano.Logger.Contracts.F.Service);
                }
            }
            // internal error
            catch (Exception ex)
            {
                // Only exceptions thrown by Add or by the logging inside the try reach here; they
                // are turned into an error from their HResult.
                _log.ROn?.Catch(@"ABORT", ex.ToString(), ex.HResult, LD, MI, Soltano.Logger.Contracts.F.Service);
                return new HandleResult(new Error((uint)ex.HResult));
            }

            return r;
        }

        /// <summary>
        /// remove a monitoring parameter from the group
        /// </summary>
        /// <param name="clientHandle">the client handle</param>
        /// <param name="group">the group</param>
        /// <param name="parameterHandle">the parameter handle</param>
        /// <returns>the error encoded in the <see cref="ServerResult"/></returns>
        private ServerResult RemoveMonitoringParameterInternal(uint clientHandle, MonitoringGroup group, uint parameterHandle)
        {
            try
            {
                // The entry is looked up in this group only; a null result means the handle is
                // unknown here and yields 0xDDE10003u.
                var me = group.GetMonitoringParameter(parameterHandle);
                if (me == null)
                {
                    _log.ROn?.Abort(@"invalid parameter", clientHandle, group.Handle, parameterHandle, 0xDDE10003u, LD, MI, Soltano.Logger.Contracts.F.Service);
                    return new ServerResult(new Error(0xDDE10003u, 4096u));
                }

                // The entry's own connection handle, not one passed by the caller, locates the
                // connection whose Id is given to Remove.
                var connection = GetConnection(clientHandle, me.HandleConnection);
                if (!group.Remove(parameterHandle, connection.Connection.Id))
                {
                    // A false return from Remove is mapped to the fixed code 0xDDE100FFu.
                    _log.ROn?.Abort(@"remove failed", clientHandle, group.Handle, me.Parameter.Id, 0xDDE100FFu, LD, MI, Soltano.Logger.Contracts.F.Service);
                    return new ServerResult(new Error(0xDDE100FFu, 4096u));
                }
                // Only handles that were actually removed are recorded in
                // CurrentlyRemovedMonitoringEntries; unknown handles and failed removals return
                // before this step.
                group.CurrentlyRemovedMonitoringEntries.Add(parameterHandle);
                // The log text interpolates the connection result object itself, followed by the
                // parameter id.
                _log.RStd?.Std(@"leave", clientHandle, group.Handle, $@"{connection}/{me.Parameter.Id}", LD, MI, Soltano.Logger.Contracts.F.Service);
            }
            // internal error
            catch (Exception ex)
            {
                _log.ROn?.Catch(@"ABORT", ex.ToString(), ex.HResult, LD, MI, Soltano.Logger.Contracts.F.Service);
                return new ServerResult(new Error((uint)ex.HResult));
            }


            return new ServerResult();
        }

        /// <summary>
        /// remove monitoring parameters identified by connection handle from a client's monitoring groups
        /// </summary>
        /// <param name="handleClient">the client handle</param>
        /// <param name="handleConnection">the connection handle</param>
        /// <returns>true if success</returns>

        private bool RemoveMonitoringParametersPerConnection(uint handleClient, uint handleConnection)
        {
            _log.RNeop?.Neop(@"enter", handleClient, handleConnection, LD, MI, Soltano.Logger.Contracts.F.Service);
            // status becomes false as soon as any matching entry fails to be removed, and errors
            // counts such failures for the final log line.
            var status = true;
            var errors = 0;
            var mglCnt = ++MonitoringGroupsLockCnt;
            _log.RSync?.Sync(SyncSteps.SyncBefore, nameof(MonitoringGroups), MonitoringGroups.GetHashCode(), mglCnt, Soltano.Logger.Contracts.F.Service);
            // Holding MonitoringGroups for the whole walk keeps the set of groups fixed while each
            // group's lock and then its entries' lock are taken in turn.
            lock (MonitoringGroups)
            {
                _log.RSync?.Sync(SyncSteps.SyncAfter, nameof(MonitoringGroups), MonitoringGroups.GetHashCode(), mglCnt, Soltano.Logger.Contracts.F.Service);
                // Every group of every client is visited; groups of other clients are filtered out
                // only after their GroupLock has been acquired.
                foreach (var group in MonitoringGroups.Entries)
                {
                    var gCnt = ++group.GroupLockCnt;
                    _log.RSync?.Sync(SyncSteps.SyncBefore, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), gCnt, Soltano.Logger.Contracts.F.Service);

                    lock (group.GroupLock)
                    {
                        _log.RSync?.Sync(SyncSteps.SyncAfter, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), gCnt, Soltano.Logger.Contracts.F.Service);
                        // The entries lock is only taken for groups owned by this client, so other
                        // clients' entries are never locked here.
                        if (group.HandleClient == handleClient)
                        {
                            var meCnt = ++group.MonitoringEntriesLockCnt;
                            _log.RSync?.Sync(SyncSteps.SyncBefore, nameof(MonitoringGroup.MonitoringEntries), group.MonitoringEntries.GetHashCode(), meCnt, Soltano.Logger.Contracts.F.Service);

                            lock (group.MonitoringEntries)
                            {
                                _log.RSync?.Sync(SyncSteps.SyncAfter, nameof(MonitoringGroup.MonitoringEntries), group.MonitoringEntries.GetHashCode(), meCnt, Soltano.Logger.Contracts.F.Service);
                                foreach (var me in group.MonitoringEntries.Entries)
                                {
                                    if (me.HandleConnection != handleConnection) continue;
                                    var s = @"unknown";
                                    // The connection is looked up again for each matching entry;
                                    // if it is no longer found, the literal "unknown" is passed as
                                    // the connection id to Remove.
                                    var conn = GetConnection(handleClient, handleConnection);
                                    if (conn.Success) s = conn.Connection.Id;
                                    // A failed removal does not stop the walk; for example, if two
                                    // of five matching entries fail, the other three are still
                                    // removed, status ends false and errors is 2.
                                    if (group.Remove(me.Handle, s)) continue;
                                    status = false;
                                    errors++;
                                }
                            }
                            _log.RSync?.Sync(SyncSteps.SyncLeaveOk, nameof(MonitoringGroup.MonitoringEntries), group.MonitoringEntries.GetHashCode(), meCnt, Soltano.Logger.Contracts.F.Service);
                        }
                    }
                    _log.RSync?.Sync(SyncSteps.SyncLeaveOk, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), gCnt, Soltano.Logger.Contracts.F.Service);
                }
            }
            _log.RSync?.Sync(SyncSteps.SyncLeaveOk, nameof(MonitoringGroups), MonitoringGroups.GetHashCode(), mglCnt, Soltano.Logger.Contracts.F.Service);

            if (status)
            {
                _log.RNeop?.Neop(@"leave", handleClient, handleConnection, LD, MI, Soltano.Logger.Contracts.F.Service);
            }
            else
            {
                _log.ROn?.Error(@"pending items", handleClient, handleConnection, errors, LD, MI, Soltano.Logger.Contracts.F.Service);
            }

            // Returns true when no removal failed, which includes the case where the client has no
            // groups or no entry uses this connection.
            return status;
        }

        /// <summary>
        /// help to handle repeated checks in the update methods before processing a client monitoring update
        /// </summary>
        /// <param name="request">the update request</param>
        /// <returns>MonitoringGroupResult as described in <see cref="ISoltanoServerWorker.GetMonitoringUpdates(GetMonitoringUpdatesRequest)"/></returns>
        private GetMonitoringGroupResult GetActiveGroup(GetMonitoringUpdatesRequest request)
        {
            var r = GetClientAndGroupAndSetLifetimeEvent(request.HandleClient, request.HandleGroup);
            if (r.Failed)
            {
                _log.ROn?.Abort(request.HandleClient, request.HandleGroup, r.Error.ErrorCode, LD, MI, Soltano.Logger.Contracts.F.Service);
                return r;
            }

            // A known but inactive group is rejected with 0xDDE00003u and logged as a normal
            // leave, not an abort.
            if (!r.MonitoringGroup.IsActive)
            {
                var s = new GetMonitoringGroupResult(new Error(0xDDE00003u, 4096u));
                _log.ROn?.On(@"leave, inactive", request.HandleClient, request.HandleGroup, 0xDDE00003u, LD, MI, Soltano.Logger.Contracts.F.Service);
                return s;
            }
            return r;
        }

        /// <summary>
        /// get all monitoring results for the monitoring group overwriting the last values
        /// </summary>
        /// <param name="group">the monitoring group</param>
        /// <returns><see cref="MonitoringResultWithOverrun"/></returns>

        private MonitoringResultWithOverrun GetMonitoringResultsPerGroup(MonitoringGroup group)
        {
            _log.RNeop?.Neop(@"enter", group.Handle, LD, MI, Soltano.Logger.Contracts.F.ServiceZyc);
            // The group's result list is emptied before the active check, so an inactive group
            // leaves its entry in MonitoringResults with no results.
            MonitoringResults[group.Handle].Results.Clear();

            if (!group.IsActive)
            {
                _log.RNeop?.Neop(@"leave, not active", group.Handle, LD, MI, Soltano.Logger.Contracts.F.ServiceZyc);
                return new MonitoringResultWithOverrun(new Error(0xDDE00003u, 4096u));
            }
            try
            {
                // The updated results go into the shared list kept under the group's handle; the
                // returned value only carries the status, so callers read the data from
                // MonitoringResults.
                MonitoringResults[group.Handle].Results.AddRange(group.GetUpdatedResults());
            }
            catch (Exception ex)
            {
                _log.ROn?.Abort(ex.ToString(), LD, MI, Soltano.Logger.Contracts.F.Service);
                // An exception while getting or appending the results is reported through its
                // HResult, and no success result is returned.
                return new MonitoringResultWithOverrun(new Error((uint)ex.HResult));
            }

            _log.RNeop?.Neop(@"leave", group.Handle, MonitoringResults[group.Handle].Results.Count, LD, MI, Soltano.Logger.Contracts.F.ServiceZyc);
            // An empty MonitoringResultWithOverrun signals success; the result count for this call
            // has already been logged from the shared list.
            return new MonitoringResultWithOverrun();
        }
    }
}
