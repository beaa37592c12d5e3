using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;
using Soltano.Service.Worker.Contracts;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Soltano.Service.Worker
{
    /// <summary>
    /// Datapoint polling worker, part:MonitoringGroups
    /// </summary>
    public partial class SoltanoServerWorker : ISoltanoServerWorker
    {
        /// <summary>
        /// Sets a monitoring group to active (if true) or to inactive (if false). Triggers a re-reading of the values, while the state is active.
        /// </summary>
        public ServerResult SetMonitoringGroupState(SetMonitoringGroupStateRequest request)
        {
            try
            {
                _log.RNeop?.Neop("enter", request.HandleClient, request.HandleGroup, request.IsActive, LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Async);

                //  look up monitoring group
                GetMonitoringGroupResult res1 = GetClientAndGroupAndSetLifetimeEvent(request.HandleClient, request.HandleGroup);
                // Any failure from the lookup is returned as it is, so the caller receives the
                // lookup's own error code.
                if (res1.Failed)
                {
                    _log.ROn?.Abort(request.HandleClient, request.HandleGroup, res1.Error.ErrorCode, LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Async);
                    return res1;
                }

                var group = res1.MonitoringGroup;
                // The counter is a byte and wraps from 255 to 0; it only pairs the Enter, Access
                // and Leave sync log lines of one call and plays no part in the locking itself.
                byte gl = ++group.GroupLockCnt;
                _log.RSync?.Sync(SyncSteps.Enter, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), gl);
                lock (group.GroupLock)
                {
                    _log.RSync?.Sync(SyncSteps.Access, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), gl);

                    //  state change
                    try
                    {
                        // The flag is set before the refresh is triggered, so the refresh already
                        // sees the group as active.
                        group.IsActive = request.IsActive;

                        //  initially triggers immediateRefresh for new groups
                        if (request.IsActive)
                        {
                            _log.RNeop?.Neop("MonitorTiming: refresh", request.HandleClient, request.HandleGroup, LogCat.Scv | LogCat.ScvMon, LogCat.Async);
                            // Only activation triggers a refresh; switching a group inactive just
                            // clears the flag and leaves queued results untouched.
                            group.SetImmediateRefresh(this);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.ROn?.Abort(ex.ToString(), LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Data);
                        // This return leaves the lock block early, so the Leave line after the
                        // block is skipped; it is logged here instead.
                        _log.RSync?.Sync(SyncSteps.Leave, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), gl);
                        // A failure inside the lock is reported as a result built from the
                        // exception's HResult with error code 1, so callers always get a result
                        // object and never an exception.
                        return new ServerResult(new Error((uint)ex.HResult, 1/*Soltano.ErrorCode.GENERAL*/));
                    }
                }
                // Reached only on the normal path; the early return inside the lock has already
                // logged its own Leave.
                _log.RSync?.Sync(SyncSteps.Leave, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), gl);

                _log.ROn?.On("leave", request.HandleClient, request.HandleGroup, request.IsActive, LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Async);
                return new ServerResult();
            }
            catch (Exception ex)
            {
                //  leave on exception
                _log.ROn?.Abort(ex.ToString(), LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Data);
                // The outer catch covers failures outside the lock, such as the group lookup, and
                // reports them the same way as the inner catch.
                return new ServerResult(new Error((uint)ex.HResult, 1/*Soltano.ErrorCode.GENERAL*/));
            }
        }

        /// <summary>
        /// Retrieves the results for the previously given monitoring group; returns an error result if the group is not active, if the client has not handled the previously sent items, or if there are no new results.
        /// </summary>
        public MonitoringResultWithOverrun GetMonitoringUpdatesOverrunData(GetMonitoringUpdatesOverrunDataRequestWithPreRxItemsCnt request, int bindingBufferFillLimit = int.MaxValue)
        {
            try
            {
                _log.RNeop?.Neop("enter", request.HandleClient, request.HandleGroup, LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Data);

                // The group lookup only needs the handles, so a plain request is built from them;
                // the same request is passed on to the fill below.
                var req1 = new GetMonitoringUpdatesRequest { HandleClient = request.HandleClient, HandleGroup = request.HandleGroup };
                // Unlike the state and refresh-time queries, this call fails when the group is not
                // active.
                GetMonitoringGroupResult res1 = GetActiveGroup(req1);
                if (res1.Failed)
                {
                    _log.ROn?.Abort(request.HandleClient, request.HandleGroup, res1.Error.ErrorCode, LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Async);
                    return new MonitoringResultWithOverrun(res1);
                }

                MonitoringGroup group = res1.MonitoringGroup;

                //  the best procedure would be to obtain all queued lists, in one atomic step
                //  such that preRx and simultaneously the enumerator were taken, and preRx also refreshed
                //  like this case:
                //    Client:
                //      A)  preRx(0)!=preCnt(0)
                //      B)  ...  < service(4): preCnt=4
                //      C)  read preRx
                //  to prevent this, everything needs to done within the initial atomic section refering to the
                //  dictionary
                byte gl = ++MonitoringResultsLockCnt;
                MonitoringResultWithOverrun ret;
                _log.RSync?.Sync(SyncSteps.Enter, nameof(MonitoringResults), MonitoringResults.GetHashCode(), gl);
                // The pre-Rx check, the empty check and the fill all run under one lock on
                // MonitoringResults, so no producer can change PreRxItems or the queued results
                // between the comparison and the fill.
                lock (MonitoringResults)
                {
                    _log.RSync?.Sync(SyncSteps.Access, nameof(MonitoringResults), MonitoringResults.GetHashCode(), gl);
                    // PreRxItemsCnt must equal the PreRxItems count stored for this group; a
                    // mismatch means the client has not yet handled the items sent by the previous
                    // call, so nothing new is handed out and the queue stays as it is.
                    if (request.PreRxItemsCnt != MonitoringResults[group.Handle].PreRxItems)
                    {
                        _log.ROn?.Abort("unhandled items service/client", request.HandleClient, request.HandleGroup, request.PreRxItemsCnt, MonitoringResults[group.Handle].PreRxItems, 0xDDE10020u, LogCat.Api | LogCat.Data);
                        // Returning from inside the lock skips the Leave line below the block, so
                        // it is logged here before each early return.
                        _log.RSync?.Sync(SyncSteps.Leave, nameof(MonitoringResults), MonitoringResults.GetHashCode(), gl);
                        var err = new MonitoringResultWithOverrun(new Error(0xDDE10020u, 0x1000u));
                        return err;
                    }
                    else
                    {
                        // An empty queue is answered with an error result rather than an empty
                        // list, so the caller can tell "no new values" apart from a successful
                        // delivery.
                        if (MonitoringResults[group.Handle].Results.Count == 0)
                        {
                            var err = new MonitoringResultWithOverrun(new Error(0xDDE00002u, 0x1000u));
                            _log.ROn?.On("leave, empty", request.HandleClient, request.HandleGroup, 0xDDE00002u, GetObjectSize(err), LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Data);
                            // Logged here for the same reason: this return also leaves the lock
                            // block early.
                            _log.RSync?.Sync(SyncSteps.Leave, nameof(MonitoringResults), MonitoringResults.GetHashCode(), gl);
                            return err;
                        }
                    }
                    //  a) if the last call has returned oversize truncated results, then the params that were not filled remain queued
                    //    (with new values) in MonitoringResults; the new call must return these first
                    //  b) if the last call has returned with results <= as the fill limit, then the params remaining in MonitoringResults
                    //    must be transmitted (isn't optimal, but simplifies code versus adding complexity here)
                    ret = FillMonitoringResultWithOverrun(req1, bindingBufferFillLimit);
                }
                _log.RSync?.Sync(SyncSteps.Leave, nameof(MonitoringResults), MonitoringResults.GetHashCode(), gl);
                _log.ROn?.On("leave", request.HandleClient, request.HandleGroup, ret.MonitoringResults.Count(), ret.DataOverrun, LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Data);
                return ret;
            }
            catch (Exception ex)
            {
                _log.ROn?.Abort(ex.ToString(), LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Data);
                // Same mapping as the other methods: the HResult of the exception becomes the
                // error, with code 1.
                var ret = new MonitoringResultWithOverrun(new Error((uint)ex.HResult, 1/*Soltano.ErrorCode.GENERAL*/));
                return ret;
            }
        }

        /// <summary>
        /// Gets the state of a monitoring group.
        /// </summary>
        public MonitoringGroupStateResult GetMonitoringGroupState(GetMonitoringGroupStateRequest request)
        {
            try
            {
                _log.RStd?.Std("enter", request.HandleClient, request.HandleGroup, LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Async);

                //  look up monitoring group
                GetMonitoringGroupResult res1 = GetClientAndGroupAndSetLifetimeEvent(request.HandleClient, request.HandleGroup);
                if (res1.Failed)
                {
                    _log.ROn?.Abort(request.HandleClient, request.HandleGroup, res1.Error.ErrorCode, LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Async);
                    return new MonitoringGroupStateResult(res1);
                }

                var group = res1.MonitoringGroup;
                byte gl = ++group.GroupLockCnt;
                MonitoringGroupStateResult ret;
                _log.RSync?.Sync(SyncSteps.Enter, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), gl);
                lock (group.GroupLock)
                {
                    _log.RSync?.Sync(SyncSteps.Access, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), gl);

                    try
                    {
                        ret = new MonitoringGroupStateResult(group.IsActive);
                    }
                    catch (Exception ex)
                    {
                        _log.ROn?.Abort(ex.ToString(), LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Data);
                        // Logged here because the return inside the catch skips the Leave line
                        // after the lock block.
                        _log.RSync?.Sync(SyncSteps.Leave, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), gl);
                        return new MonitoringGroupStateResult(new Error((uint)ex.HResult, 1/*Soltano.ErrorCode.GENERAL*/));
                    }
                }
                _log.RSync?.Sync(SyncSteps.Leave, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), gl);

                _log.RStd?.Std("leave", request.HandleClient, request.HandleGroup, ret.IsActive, ret.Error.ErrorCode, LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Async);
                return ret;
            }
            catch (Exception ex)
            {
                //  leave on exception
                _log.ROn?.Abort(ex.ToString(), LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Data);
                return new MonitoringGroupStateResult(new Error((uint)ex.HResult, 1/*Soltano.ErrorCode.GENERAL*/));
            }
        }

        /// <summary>
        /// Gets the refresh time of a monitoring group.
        /// </summary>
        public MonitoringGroupRefreshTimeResult GetMonitoringGroupRefreshTime(GetMonitoringGroupRefreshTimeRequest request)
        {
            try
            {
                _log.RStd?.Std("enter", request.HandleClient, request.HandleGroup, LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Async);

                //  look up monitoring group
                GetMonitoringGroupResult res1 = GetClientAndGroupAndSetLifetimeEvent(request.HandleClient, request.HandleGroup);
                if (res1.Failed)
                {
                    _log.ROn?.Abort(request.HandleClient, request.HandleGroup, res1.Error.ErrorCode, LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Async);
                    return new MonitoringGroupRefreshTimeResult(res1);
                }

                var group = res1.MonitoringGroup;
                byte gl = ++group.GroupLockCnt;
                MonitoringGroupRefreshTimeResult ret;
                _log.RSync?.Sync(SyncSteps.Enter, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), gl);
                lock (group.GroupLock)
                {
                    _log.RSync?.Sync(SyncSteps.Access, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), gl);

                    try
                    {
                        // TotalMilliseconds is truncated to uint; for example a 1.5 s cycle gives
                        // 1500, and any fraction of a millisecond is dropped.
                        ret = new MonitoringGroupRefreshTimeResult((uint)group.RefreshCycle.TotalMilliseconds);
                    }
                    catch (Exception ex)
                    {
                        _log.ROn?.Abort(ex.ToString(), LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Data);
                        // Logged here because the return inside the catch skips the Leave line
                        // after the lock block.
                        _log.RSync?.Sync(SyncSteps.Leave, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), gl);
                        return new MonitoringGroupRefreshTimeResult(new Error((uint)ex.HResult, 1/*Soltano.ErrorCode.GENERAL*/));
                    }
                }
                _log.RSync?.Sync(SyncSteps.Leave, nameof(MonitoringGroup.GroupLock), group.GroupLock.GetHashCode(), gl);

                _log.RStd?.Std("leave", request.HandleClient, request.HandleGroup, ret.RefreshTime, ret.Error.ErrorCode, LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Async);
                return ret;
            }
            catch (Exception ex)
            {
                //  leave on exception
                _log.ROn?.Abort(ex.ToString(), LogCat.Scv | LogCat.ScvMon, LogCat.Api | LogCat.Data);
                return new MonitoringGroupRefreshTimeResult(new Error((uint)ex.HResult, 1/*Soltano.ErrorCode.GENERAL*/));
            }
        }
    }
}
