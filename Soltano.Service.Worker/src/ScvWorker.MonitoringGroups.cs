/*
 * Creates and closes monitoring groups and adds single parameters or batches of parameters to
 * them, always after the client (and, where given, the group) passes GetClientAndSetLifetimeEvent
 * or GetClientAndGroupAndSetLifetimeEvent. Access to the shared MonitoringGroups,
 * MonitoringResults and _connections collections happens inside lock blocks, and a per-collection
 * counter tags the LockRequest, LockEntered and LockReleased log entries of each round. Creating a
 * group stores it in MonitoringGroups and then keys a fresh results entry by the returned handle;
 * closing removes that entry, calls CleanUp on the group, then removes the group. Caught
 * exceptions become errors carrying the HResult with 1u, while validation failures use 4096u.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Soltano.Logger;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;
using Soltano.Service.Worker.Contracts;

namespace Soltano.Service.Worker {

#region Monitoring Groups methods

/// <summary>groups of parameters that are being monitoring</summary>
public partial class SoltanoServerWorker : ISoltanoServerWorker {

    /// <summary>Create a monitoring group</summary>
    /// <param name="request">group parameters</param>
    public HandleResult CreateMonitoringGroup(CreateMonitoringGroupRequest request) {
        // Any exception thrown below, outside the inner lock catch, ends here and returns a
        // HandleResult whose error holds the HResult cast to uint with 1u.
        try {
            _log.RNeop?.Neop("enter", request.HandleClient, request.RefreshTime);
            // An unknown client stops the call before any group is built or any collection is
            // locked, returning 0xDDE10001 with 4096.
            if (GetClientAndSetLifetimeEvent(request.HandleClient).Failed) {
                _log.ROn?.Abort("invalid client", request.HandleClient, 0xDDE10001u);
                return new HandleResult(new Error(0xDDE10001u, 4096u));
            }

            // Each new group receives the worker's shared deadband setting and its logger.
            var monitoringGroup = new MonitoringGroup(request.HandleClient, request.RefreshTime, _monitoringDeadbandPerMill, _log);
            // The incremented counter value tags the three Sync entries of this lock round so the
            // request, enter and release lines can be matched in the log.
            var groupsLockCnt = ++MonitoringGroupsLockCnt;
            _log.RSync?.Sync(SyncSteps.LockRequest, "MonitoringGroups", MonitoringGroups.GetHashCode(), groupsLockCnt);
            HandleResult result;
            lock(MonitoringGroups) {
                _log.RSync?.Sync(SyncSteps.LockEntered, "MonitoringGroups", MonitoringGroups.GetHashCode(), groupsLockCnt);
                try {
                    // The handle returned by Add becomes the key for this group's entry in
                    // MonitoringResults below.
                    result = new HandleResult(MonitoringGroups.Add(monitoringGroup));
                } catch(Exception xLock) {
                    _log.ROn?.Catch("ABORT", xLock.ToString(), xLock.HResult);
                    _log.RSync?.Sync(SyncSteps.LockReleased, "MonitoringGroups", MonitoringGroups.GetHashCode(), groupsLockCnt);
                    return new HandleResult(new Error((uint)xLock.HResult, 1u));
                }
            }
            _log.RSync?.Sync(SyncSteps.LockReleased, "MonitoringGroups", MonitoringGroups.GetHashCode(), groupsLockCnt);
            _log.LogHeaderGroupList("add", result.Handle, request.HandleClient);
            // setup the results dictionary
            var resultsLockCnt = ++MonitoringResultsLockCnt;
            _log.RSync?.Sync(SyncSteps.LockRequest, "MonitoringResults", MonitoringResults.GetHashCode(), resultsLockCnt);
            lock(MonitoringResults) {
                _log.RSync?.Sync(SyncSteps.LockEntered, "MonitoringResults", MonitoringResults.GetHashCode(), resultsLockCnt);
                // TryAdd leaves any entry already stored under the same handle in place rather
                // than replacing it.
                MonitoringResults.TryAdd(result.Handle, new MonitoringResultsPerGroup());
            }
            _log.RSync?.Sync(SyncSteps.LockReleased, "MonitoringResults", MonitoringResults.GetHashCode(), resultsLockCnt);
            _log.ROn?.On("leave", request.HandleClient,result.Handle, result.Error.ErrorCode);
            return result;
        } catch (Exception x) {
            _log.ROn?.Catch("ABORT", x.ToString(), x.HResult);
            return new HandleResult(new Error((uint)x.HResult, 1u));
        }
    }

    /// <summary>remove a monitoring group</summary>
    /// <param name="request">parameters identifying the group</param>
    public ServerResult CloseMonitoringGroup(CloseMonitoringGroupRequest request) {
        try {
            _log.RStd?.Std("enter",request.HandleClient, request.HandleGroup);
            // On failure this result is returned unchanged, so the caller sees the lookup's own
            // error.
            var getClientAndGroupResult = GetClientAndGroupAndSetLifetimeEvent(request.HandleClient,request.HandleGroup);
            if (getClientAndGroupResult.Failed) {
                _log.ROn?.Abort(request.HandleClient, request.HandleGroup, getClientAndGroupResult.Error.ErrorCode);
                return getClientAndGroupResult;
            }
            var resultsLockCnt = ++MonitoringResultsLockCnt;
            _log.RSync?.Sync(SyncSteps.LockRequest, "MonitoringResults", MonitoringResults.GetHashCode(), resultsLockCnt);
            lock(MonitoringResults) {
                _log.RSync?.Sync(SyncSteps.LockEntered, "MonitoringResults", MonitoringResults.GetHashCode(), resultsLockCnt);
                // The results entry is dropped first, under its own lock; TryRemove ignores a
                // handle that has no entry.
                _ = MonitoringResults.TryRemove(getClientAndGroupResult.MonitoringGroup.Handle, out _);
            }
            _log.RSync?.Sync(SyncSteps.LockReleased, "MonitoringResults", MonitoringResults.GetHashCode(), resultsLockCnt);
            // CleanUp runs between the two locked sections, holding neither lock, and is passed
            // this worker.
            getClientAndGroupResult.MonitoringGroup.CleanUp(this);
            var groupsLockCnt = ++MonitoringGroupsLockCnt;
            _log.RSync?.Sync(SyncSteps.LockRequest, "MonitoringGroups", MonitoringGroups.GetHashCode(), groupsLockCnt);
            bool removeSuccess;
            lock (MonitoringGroups) {
                _log.RSync?.Sync(SyncSteps.LockEntered, "MonitoringGroups", MonitoringGroups.GetHashCode(), groupsLockCnt);
                try {
                    // A false result from Remove is reported below as 0xDDE1000E, after the
                    // results entry has already been removed and CleanUp has run.
                    removeSuccess = MonitoringGroups.Remove(request.HandleGroup);
                } catch (Exception xLock) {
                    _log.ROn?.Catch("ABORT", xLock.ToString(), xLock.HResult);
                    _log.RSync?.Sync(SyncSteps.LockReleased, "MonitoringGroups", MonitoringGroups.GetHashCode(), groupsLockCnt);
                    return new ServerResult(new Error((uint) xLock.HResult, 1u));
                }
            }
            _log.RSync?.Sync(SyncSteps.LockReleased, "MonitoringGroups", MonitoringGroups.GetHashCode(), groupsLockCnt);
            if (!removeSuccess) {
                _log.ROn?.Abort("remove failed", request.HandleClient, request.HandleGroup, 0xDDE1000Eu);
                return new ServerResult(new Error(0xDDE1000Eu, 4096u));
            }
            // Zero is passed in the client position for the remove entry.
            _log.LogHeaderGroupList("remove", request.HandleGroup, 0u);
            _log.ROn?.On("leave", request.HandleClient, request.HandleGroup);
            return new ServerResult(); // no error
        } catch (Exception x) {
            _log.ROn?.Catch("ABORT", x.ToString(), x.HResult);
            return new ServerResult(new Error((uint) x.HResult, 1u));
        }
    }

    /// <summary>Add a parameter to a monitoring group</summary>
    /// <param name="request">parameter to be added</param>
    public HandleResult AddMonitoringParameter(AddMonitoringParameterRequest request) {
        try {
            _log.RNeop?.Neop("enter", request.HandleClient, request.HandleGroup, request.MonitoringParameter?.Id);
            var getClientAndGroupResult = GetClientAndGroupAndSetLifetimeEvent(request.HandleClient,request.HandleGroup);
            if (getClientAndGroupResult.Failed) {
                _log.ROn?.Abort(request.HandleClient, request.HandleGroup, getClientAndGroupResult.Error.ErrorCode);
                return new HandleResult(getClientAndGroupResult);
            }
            // The parameter is checked only after the client and group are validated; a null
            // parameter returns 0xDDE10003 with 4096.
            if (request.MonitoringParameter == null) {
                _log.ROn?.Abort("invalid parameters", request.HandleClient, request.HandleGroup, error: 0xDDE10007u);
                return new HandleResult(new Error(0xDDE10003u, 4096u));
            }
            var result = AddMonitoringParameterInternal(request.HandleClient, getClientAndGroupResult.MonitoringGroup, request.MonitoringParameter);
            // An immediate refresh is requested only when the add succeeded and the group is
            // active; inactive groups keep their timing.
            if (result.Success && getClientAndGroupResult.MonitoringGroup.IsActive ) { // set refresh time to immediate:
                _log.RStd?.Std("MonitorTiming: refresh", request.HandleClient, request.HandleGroup); // process any time asap
                getClientAndGroupResult.MonitoringGroup.SetImmediateRefresh(this);
            }

            string connectionId;
            var connectionsLockCnt = ++_connectionsLockCnt;
            _log.RSync?.Sync(SyncSteps.LockRequest, "_connections", _connections.GetHashCode(), connectionsLockCnt);
            lock (_connections) {
                _log.RSync?.Sync(SyncSteps.LockEntered, "_connections", _connections.GetHashCode(), connectionsLockCnt);
                // The connection id is read under the _connections lock using the parameter's
                // HandleConnection, and it is used only in the leave log entry as
                // connectionId/parameterId.
                connectionId = _connections[request.MonitoringParameter.HandleConnection].Id;
            }
            _log.RSync?.Sync(SyncSteps.LockReleased, "_connections", _connections.GetHashCode(), connectionsLockCnt);
            _log.RNeop?.Neop("leave", request.HandleClient,request.HandleGroup, connectionId + '/' + request.MonitoringParameter.Id,result.Handle,result.Error.ErrorCode);
            
            return result;
        } catch (Exception x) {
            _log.ROn?.Catch("ABORT", x.ToString(), x.HResult);
            return new HandleResult(new Error((uint)x.HResult, 1u));
        }
    }

    /// <summary>Add a list of parameters to a monitoring group</summary>
    /// <param name="request">parameters to be added</param>
    /// <returns>result</returns>
    public AddMonitoringParametersResult AddMonitoringParameters(AddMonitoringParametersRequest request) {
        try {
            var getClientAndGroupResult = GetClientAndGroupAndSetLifetimeEvent(request.HandleClient, request.HandleGroup);
            if (getClientAndGroupResult.Failed) {
                _log.ROn?.Abort(request.HandleClient, request.HandleGroup, getClientAndGroupResult.Error.ErrorCode);
                return new AddMonitoringParametersResult(getClientAndGroupResult);
            }
            IList<Parameter> parameters;
            if(request.MonitoringParameters != null) {
                // ToList takes one snapshot, so the count check, the loop and the final error code
                // all see the same parameters.
                parameters = request.MonitoringParameters.ToList();
                _log.RNeop?.Neop("enter", request.HandleClient, request.HandleGroup, parameters.Count);
                // An empty list and a null list both return 0xDDE10007 with 4096, and no parameter
                // is added.
                if (parameters.Count == 0)
                {
                    _log.ROn?.Abort("empty parameter list", request.HandleClient, request.HandleGroup, 0xDDE10007u);
                    return new AddMonitoringParametersResult(new Error(0xDDE10007u, 4096u));
                }
            } else {
                _log.ROn?.Abort("parameter list is null", request.HandleClient, request.HandleGroup, 0xDDE10007u);
                return new AddMonitoringParametersResult(new Error(0xDDE10007u, 4096u));
            }

            var parameterResults = new List<AddMonitoringParameterResult>();
            var countSuccess = 0;
            // Each parameter is added on its own, so a failure does not stop the rest; results
            // keep the input order, each paired with its parameter.
            foreach (var parameter in parameters) {
                var addParamResult = AddMonitoringParameterInternal(request.HandleClient, getClientAndGroupResult.MonitoringGroup, parameter);
                if (addParamResult.Success) {
                    ++countSuccess;
                }
                parameterResults.Add(new AddMonitoringParameterResult(parameter, addParamResult));
            }
            // A single immediate refresh covers the whole batch, and only if at least one add
            // succeeded on an active group.
            if (countSuccess > 0 && getClientAndGroupResult.MonitoringGroup.IsActive) { // set refresh time to immediate:
                _log.RStd?.Std("MonitorTiming: refresh", request.HandleClient, request.HandleGroup);
                getClientAndGroupResult.MonitoringGroup.SetImmediateRefresh(this);
            }
            // For example, 3 of 3 succeeding gives 0, 0 of 3 gives 0xDDE0000F, and 2 of 3 gives
            // 0xDDE0000E; the Error is built with 4096 even when the code is 0.
            var errorCode = countSuccess == parameters.Count
                ? 0u : countSuccess == 0 ? 0xDDE0000Fu : 0xDDE0000Eu;
            var result = new AddMonitoringParametersResult(parameterResults,new Error(errorCode,4096u));
            // The leave entry records the group's current entry count, the requested and
            // successful counts, the error code and the size reported by GetObjectSize for the
            // result.
            _log.RNeop?.Neop("leave", request.HandleClient, request.HandleGroup,getClientAndGroupResult.MonitoringGroup.MonitoringEntries.Entries.Count, parameters.Count, countSuccess,errorCode,GetObjectSize(result));
            return result;
        } catch (Exception x) {
            _log.ROn?.Catch("ABORT", x.ToString(), x.HResult);
            return new AddMonitoringParametersResult(new Error((uint)x.HResult, 1u));
        }
    }
}
#endregion
}
