/*
 * Removes monitoring parameters from a client's monitoring group, one at a time or as a batch, and
 * hands out the monitoring updates queued for an active group. Both removal paths look up the
 * client and group with GetClientAndGroupAndSetLifetimeEvent and pass each handle to
 * RemoveMonitoringParameterInternal. The batch path then folds the per-item outcomes into one
 * overall error code. Both update readers look up the group with GetActiveGroup and then lock the
 * shared MonitoringResults. While holding that lock, they check the group's queued result count
 * and let FillMonitoringResultWithOverrun build the response. An exception inside any public
 * method becomes an error result carrying its HResult, with 1 as the second Error argument.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using Soltano.Driver.Contracts.Requests;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;

namespace Soltano.Service.Worker
{
    using static Soltano.Logger.Contracts.LogCat;
    using static Soltano.Logger.Contracts.SyncSteps;

    public partial class SoltanoServerWorker
    {
        #region removing monitoring objects

        /// <summary>
        /// Removes a single parameter and returns the internal removal result unchanged, so success
        /// and error codes come straight from RemoveMonitoringParameterInternal.
        /// </summary>
        public ServerResult RemoveMonitoringParameter(RemoveMonitoringParameterRequest request)
        {
            try
            {
                _log.RStd?.Std("enter", request.HandleClient, request.HandleGroup, request.HandleMonitoringParameter, Service, ServiceMonitoring);

                // The lookup result can be returned as the method's ServerResult on failure, so a
                // missing client or group is reported with the lookup's own error.
                var getGrpResult = GetClientAndGroupAndSetLifetimeEvent(request.HandleClient, request.HandleGroup);
                if (getGrpResult.Failed)
                {
                    _log.ROn?.Abort(request.HandleClient, request.HandleGroup, getGrpResult.Error.ErrorCode, Service, ServiceGroup);
                    return getGrpResult;
                }

                var result = RemoveMonitoringParameterInternal(request.HandleClient, getGrpResult.MonitoringGroup, request.HandleMonitoringParameter);
                _log.RNeop?.Neop("leave", request.HandleClient, request.HandleGroup, request.HandleMonitoringParameter, Service, ServiceMonitoring);

                return result;
            }
            catch (Exception ex)
            {
                _log.ROn?.Catch("ABORT", ex.ToString(), ex.HResult, Debug, IgnExc);
                // The signed HResult is cast to uint, so negative values wrap, for example -1
                // becomes 0xFFFFFFFF.
                return new ServerResult(new Error((uint)ex.HResult, 1u));
            }
        }

        public RemoveMonitoringParametersResult RemoveMonitoringParameters(RemoveMonitoringParametersRequest request)
        {
            try
            {
                // The group is looked up once before any handle is examined, and the same group
                // object is reused for every item below.
                var getGrpResult = GetClientAndGroupAndSetLifetimeEvent(request.HandleClient, request.HandleGroup);
                if (getGrpResult.Failed)
                {
                    _log.ROn?.Abort(request.HandleClient, request.HandleGroup, getGrpResult.Error.ErrorCode, Service, ServiceGroup);
                    return new RemoveMonitoringParametersResult(getGrpResult);
                }

                List<uint> requestItemHandles;
                // A null list and an empty list are rejected with the same code, 0xDDE10007,
                // before anything is removed.
                if (request.HandleMonitoringParameters != null)
                {
                    // The handles are copied into a list once, so the count check, the loop and
                    // the summary all use the same sequence.
                    requestItemHandles = request.HandleMonitoringParameters.ToList();
                    _log.RNeop?.Neop("enter", request.HandleClient, request.HandleGroup, requestItemHandles.Count, Service, ServiceMonitoring);

                    if (requestItemHandles.Count == 0)
                    {
                        _log.ROn?.Abort("empty parameter list", request.HandleClient, 0xDDE10007u, Service, ServiceMonitoring);
                        return new RemoveMonitoringParametersResult(new Error(0xDDE10007u, (uint)FunctionDomain.Service));
                    }
                }
                else
                { 
                    _log.ROn?.Abort("parameter list is null", request.HandleClient, 0xDDE10007u, Service, ServiceMonitoring);
                    return new RemoveMonitoringParametersResult(new Error(0xDDE10007u, (uint)FunctionDomain.Service));
                }

                // do the actual stuff...
                var itemResults = new List<RemoveMonitoringParameterResult>();
                var successfulRemovals = 0;

                // Items are handled in request order, and one failed removal does not stop the
                // rest. A handle listed twice is attempted twice, and the second attempt gets its
                // own result.
                foreach (var itemHandle in requestItemHandles)
                {
                    var itemRemovalResult = RemoveMonitoringParameterInternal(request.HandleClient, getGrpResult.MonitoringGroup, itemHandle); // actual call
                    if (itemRemovalResult.Success) successfulRemovals++;
                    itemResults.Add(new RemoveMonitoringParameterResult(itemHandle, itemRemovalResult));
                }

                // With three handles, three successes give 0, zero successes give 0xDDE0000F and
                // two successes give 0xDDE0000E. The count is at least one here, so "all" and
                // "none" can never both hold.
                var overallErrorCode = (uint)(successfulRemovals == requestItemHandles.Count ? 0
                    : successfulRemovals == 0 ? 0xDDE0000Fu
                    : 0xDDE0000Eu
                    );

                // The per-item results are returned even when the overall code is non-zero, so
                // callers can see which handles failed.
                var overallResult = new RemoveMonitoringParametersResult(itemResults, new Error(overallErrorCode, (uint)FunctionDomain.Service));

                _log.RNeop?.Neop("leave", request.HandleClient, request.HandleGroup, requestItemHandles.Count, successfulRemovals, overallErrorCode, GetObjectSize(overallResult), Service, ServiceMonitoring);
                return overallResult;
            }
            catch (Exception ex)
            {
                _log.ROn?.Catch("ABORT", ex.ToString(), ex.HResult, Debug, IgnExc);
                return new RemoveMonitoringParametersResult(new Error((uint)ex.HResult, 1u));
            }
        }

        #endregion removing monitoring objects

        ////////////////////////////////////////////////////////////////////////////////

        #region monitoring updates

        public MonitoringResultWithOverrun GetMonitoringUpdatesWithOverrun(GetMonitoringUpdatesRequest request, int bindingBufferFillLimit = int.MaxValue)
        {
            try
            {
                _log.RNeop?.Neop("enter", request.HandleClient, request.HandleGroup, Service, ServiceMonitoringUpdates);
                // An inactive group (0xDDE00003) is logged as an ordinary leave rather than an
                // abort, but both cases return the lookup error the same way.
                var getGrpResult = GetActiveGroup(request);
                if (getGrpResult.Failed)
                {
                    if (getGrpResult.Error.ErrorCode == 0xDDE00003u)
                        _log.RNeop?.Neop("leave, inactive", request.HandleClient, request.HandleGroup, getGrpResult.Error.ErrorCode, Service, ServiceGroup);
                    else
                        _log.ROn?.Abort(request.HandleClient, request.HandleGroup, getGrpResult.Error.ErrorCode, Service, ServiceGroup);
                    return new MonitoringResultWithOverrun(getGrpResult);
                }
                var grp = getGrpResult.MonitoringGroup;

                // The counter is incremented outside the lock and only tags this call's waiting,
                // acquired and leave sync log entries so they can be paired.
                var lockCnt = ++MonitoringResultsLockCnt;
                _log.RSync?.Sync(WaitingForRes, nameof(MonitoringResults), MonitoringResults.GetHashCode(), lockCnt);

                MonitoringResultWithOverrun getResultsResult;
                // The emptiness check and the fill run under one lock, so the group's queue cannot
                // change between seeing it non-empty and reading it.
                lock (MonitoringResults)
                {
                    _log.RSync?.Sync(AcquiredRes, nameof(MonitoringResults), MonitoringResults.GetHashCode(), lockCnt);

                    // This call succeeds before MonitoringResults is indexed by the group handle
                    // below.
                    getResultsResult = GetMonitoringResultsPerGroup(grp);
                    if (getResultsResult.Failed)
                    {
                        _log.ROn?.Abort(request.HandleClient, request.HandleGroup, getResultsResult.Error.ErrorCode, Service, ServiceGroup);
                        // Each early return inside the lock writes its own LeaveRes entry, because
                        // the shared one after the block is skipped.
                        _log.RSync?.Sync(LeaveRes, nameof(MonitoringResults), MonitoringResults.GetHashCode(), lockCnt);
                        return getResultsResult;
                    }

                    // An empty queue yields 0xDDE00002 with no results instead of an empty
                    // success.
                    if (MonitoringResults[grp.Handle].Results.Count == 0)
                    {
                        var retVal1 = new MonitoringResultWithOverrun(new Error(0xDDE00002u, (uint)FunctionDomain.Service));
                        _log.ROn?.On("leave, empty", request.HandleClient, request.HandleGroup, 0xDDE00002u, GetObjectSize(retVal1), Service, ServiceMonitoringUpdates);
                        _log.RSync?.Sync(LeaveRes, nameof(MonitoringResults), MonitoringResults.GetHashCode(), lockCnt);
                        return retVal1;
                    }

                    // bindingBufferFillLimit is passed through unchanged; its default is
                    // int.MaxValue.
                    getResultsResult = FillMonitoringResultWithOverrun(request, bindingBufferFillLimit);
                }
                _log.RSync?.Sync(LeaveRes, nameof(MonitoringResults), MonitoringResults.GetHashCode(), lockCnt);
                // The summary is logged after the lock is released.
                _log.ROn?.On("leave", request.HandleClient, request.HandleGroup, getResultsResult.MonitoringResults.Count(), getResultsResult.DataOverrun, Service, ServiceMonitoringUpdates);
                return getResultsResult;
            }
            catch (Exception ex)
            {
                _log.ROn?.Abort(ex.ToString(), Service, ServiceMonitoringUpdates);
                return new MonitoringResultWithOverrun(new Error((uint)ex.HResult, 1u));
            }
        }

        public MonitoringResultWithOverrun GetMonitoringUpdatesOverrunData(GetMonitoringUpdatesOverrunDataRequest request, int bindingBufferFillLimit = int.MaxValue)
        {
            try
            {
                _log.RNeop?.Neop("enter", request.HandleClient, request.HandleGroup, Service, ServiceMonitoringUpdates);

                // Only the client and group handles are carried over into a
                // GetMonitoringUpdatesRequest, which is the type GetActiveGroup and
                // FillMonitoringResultWithOverrun take.
                var updatesRequest = new GetMonitoringUpdatesRequest() { HandleClient = request.HandleClient, HandleGroup = request.HandleGroup };

                var getGrpResult = GetActiveGroup(updatesRequest);
                // Unlike the updates path, every lookup failure here is logged as an abort,
                // including an inactive group.
                if (getGrpResult.Failed)
                {
                    _log.ROn?.Abort(request.HandleClient, request.HandleGroup, getGrpResult.Error.ErrorCode, Service, ServiceGroup);
                    return new MonitoringResultWithOverrun(getGrpResult);
                }
                var grp = getGrpResult.MonitoringGroup;

                var lockCnt = ++MonitoringResultsLockCnt;
                _log.RSync?.Sync(WaitingForRes, nameof(MonitoringResults), MonitoringResults.GetHashCode(), lockCnt);

                MonitoringResultWithOverrun retVal;
                lock (MonitoringResults)
                {
                    _log.RSync?.Sync(AcquiredRes, nameof(MonitoringResults), MonitoringResults.GetHashCode(), lockCnt);

                    // The group's entry is read directly, without the GetMonitoringResultsPerGroup
                    // step used by the updates path.
                    if (MonitoringResults[grp.Handle].Results.Count == 0)
                    {
                        var retVal1 = new MonitoringResultWithOverrun(new Error(0xDDE00002u, (uint)FunctionDomain.Service));
                        _log.ROn?.On("leave, empty", request.HandleClient, request.HandleGroup, 0xDDE00002u, GetObjectSize(retVal1), Service, ServiceMonitoringUpdates);
                        _log.RSync?.Sync(LeaveRes, nameof(MonitoringResults), MonitoringResults.GetHashCode(), lockCnt);
                        return retVal1;
                    }

                    retVal = FillMonitoringResultWithOverrun(updatesRequest, bindingBufferFillLimit);
                    // The summary is logged while the lock is still held, unlike the updates path.
                    _log.ROn?.On("leave", request.HandleClient, request.HandleGroup, retVal.MonitoringResults.Count(), retVal.DataOverrun, Service, ServiceMonitoringUpdates);
                }
                _log.RSync?.Sync(LeaveRes, nameof(MonitoringResults), MonitoringResults.GetHashCode(), lockCnt);
                return retVal;
            }
            catch (Exception ex)
            {
                _log.ROn?.Abort(ex.ToString(), Service, ServiceMonitoringUpdates);
                // The error code comes from the exception's HResult, just as in the other methods.
                return new MonitoringResultWithOverrun(new Error((uint)ex.HResult, 1u));
            }
        }

        #endregion monitoring updates

    }
}
