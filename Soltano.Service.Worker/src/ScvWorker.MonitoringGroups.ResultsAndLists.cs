/*
 * Drains a monitoring group's queue of pending parameter results into a reply that must fit a size
 * limit, and offers diagnostic listings and handle lookups for monitoring groups.
 * FillMonitoringResultWithOverrun offers the oldest queued results to the service interface for
 * sizing, shrinks the batch until it fits, removes what it hands out and flags when more remain.
 * The two listing methods only write log lines, and only when the matching log level is released;
 * they take the group-table lock, then each group's GroupLock, then its MonitoringEntries lock,
 * logging every request, acquisition and release with a per-lock byte counter. The lookup
 * overloads resolve a group handle, and the two-argument form also checks the owning client.
 */
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Soltano.Service.Worker
{
    public partial class SoltanoServerWorker : Contracts.ISoltanoServerWorker
    {
        /// <summary>
        /// Builds one reply from the head of the group's Results queue. Each pass copies items 0 to
        /// cnt-1, so the batch is always the oldest cnt results, and cnt starts at the full queue
        /// length. Results handed out are removed and added to PreRxItems; results dropped as too
        /// large are removed without being counted. Example: 10 queued results with only 5 fitting
        /// gives a batch of 5 after one halving, leaves 5 in the queue and sets DataOverrun.
        /// </summary>
        MonitoringResultWithOverrun FillMonitoringResultWithOverrun(GetMonitoringUpdatesRequest request, int bindingBufferFillLimit)
        {
            MonitoringResultWithOverrun result = new MonitoringResultWithOverrun ();
            List<MonitoringParameterResult> resultParameters = new List<MonitoringParameterResult>();

            _log.Neop($"enter", request.HandleClient, MonitoringResults[request.HandleGroup].Results.Count);
            // Assigned on every pass, so after the loop it holds the size of the batch that fit,
            // which the leave log reports.
            long messageSize;
            // rxCount keeps the queue length on entry for the leave log, while cnt is the batch
            // size being tried and changes inside the loop.
            int rxCount = MonitoringResults[request.HandleGroup].Results.Count;
            int cnt = rxCount;
            bool loop;
            do
            {
                // Take results and isert into result so far
                for (int i = 0; i < cnt; i++)
                {
                    MonitoringParameterResult item = MonitoringResults[request.HandleGroup].Results[i];
                    resultParameters.Add(item);
                    // resultParameters is cleared before each retry, so index i addresses the item
                    // just added.
                    _log.Dbg("res", request.HandleClient, resultParameters[i].Parameter.Id, resultParameters[i].Value, resultParameters[i].Error.ErrorCode, resultParameters[i].Success);
                }
                // first we offer the results, as we do not know, whether we will be taking all resultParameters
                result.MonitoringResults = resultParameters;
                // The size comes from the service interface for the assembled result and is
                // compared with bindingBufferFillLimit; a size equal to the limit still counts as
                // fitting.
                messageSize = _serviceInterface.GetMessageSize(result);
                if (messageSize > bindingBufferFillLimit)
                {
                    _log.Std("buffer overrun", request.HandleClient, cnt, messageSize, bindingBufferFillLimit);
                    loop = true;
                    // Halving shrinks the batch fast: 100 queued items that do not fit retry with
                    // 50, then 25, 12, 6, 3, 1. A single result that does not fit on its own can
                    // never be handed out, so it is dropped from the queue and the remaining
                    // results are tried again.
                    if (cnt == 1)
                    {
                        _log.Std("result too large, dropped", request.HandleClient, MonitoringResults[request.HandleGroup].Results[0].Parameter.Id, messageSize, bindingBufferFillLimit);
                        MonitoringResults[request.HandleGroup].Results.RemoveAt(0);
                        // After a drop the batch size restarts at the full remaining queue length
                        // rather than 1, so the next pass tries every remaining result at once
                        // again.
                        cnt = MonitoringResults[request.HandleGroup].Results.Count;
                    }
                    else
                    {
                        cnt /= 2;
                    }
                    // result.MonitoringResults refers to this same list, so clearing it also
                    // empties the offered reply; the next pass refills it from index 0 of the
                    // queue.
                    resultParameters.Clear ();
                }
                else
                {
                    _log.Neop("buffer fit", request.HandleClient, cnt, messageSize, bindingBufferFillLimit);
                    loop = false;
                }
            }
            while (loop);

            // we fit into the soap buffer...
            MonitoringResults[request.HandleGroup].Results.RemoveRange(0, cnt);
            // Results still queued are signalled through DataOverrun, telling the caller that more
            // are waiting.
            if (MonitoringResults[request.HandleGroup].Results.Count > 0)
            {
                result.DataOverrun = true;
            }
            // PreRxItems grows only by results actually handed out; oversize results dropped in
            // the loop are not added.
            MonitoringResults[request.HandleGroup].PreRxItems += (uint)cnt;

            // Derives the reply's overall Error from the batch: any successful item gives the
            // default Error, otherwise a single failure code is passed through and anything else
            // gets a generic code.
            int itemsGoodCount = 0;
            if (resultParameters.Count > 0)
            {
                Error lastError = new Error ();
                int lastErrorCnt = 0;
                foreach (var item in resultParameters)
                {
                    _log.Std(request.HandleClient, item.Parameter.ToString(), item.Value?.ToString(), item.Error.ErrorCode);
                    if (item.Success)
                    {
                        itemsGoodCount += 1;
                    }
                    else
                    {
                        // lastErrorCnt counts changes of error code between consecutive failures,
                        // not distinct codes: failures A, A, A give 1, while A, B, A give 3. With
                        // a single item the comparison is bypassed so its failure is always
                        // counted.
                        if ((item.Error.ErrorCode != lastError.ErrorCode) || (resultParameters.Count == 1))
                        {
                            lastError = item.Error;
                            lastErrorCnt += 1;
                        }
                    }
                }
                if (itemsGoodCount > 0)
                {
                    result.Error = new Error();
                }
                else if ((itemsGoodCount == 0) && (lastErrorCnt == 1))
                {
                    result.Error = lastError;
                }
                else
                {
                    // Reached when every item failed and the number of code changes is not exactly
                    // one, for example two failures with different codes.
                    result.Error = new Error(0xDDE10FFFu, 4096u);
                }
            }
            else
            {
                // Nothing was handed out, either because the queue was empty or because every
                // queued item was too large for the limit and was dropped.
                result.Error = new Error(0xDDE00002u, 4096u);
            }
            _log.Std("leave", request.HandleClient, request.HandleGroup, rxCount, resultParameters.Count, itemsGoodCount, result.Error.ErrorCode, messageSize);

            return result;
        }
        /// <summary>
        /// Writes one log line per monitoring group with its handle, client, active flag, refresh
        /// cycle and entry count, and does nothing unless the standard log level is released.
        /// </summary>
        public void ListMonitoringGroups()
        {
            if (_log.StdReleased)
            {
                // The counter is a byte and wraps to 0 after 255; it only tags the Sync log lines
                // so that a request, acquisition and release of the same lock can be matched up.
                byte lockCnt = ++MonitoringGroupsLockCnt;
                _log.Sync(SyncSteps.LockReqest, "MonitoringGroups", MonitoringGroups.GetHashCode (), lockCnt);
                lock (MonitoringGroups)
                {
                    _log.Sync(SyncSteps.LockAccquired, "MonitoringGroups", MonitoringGroups.GetHashCode (), lockCnt);
                    if (MonitoringGroups.Entries.Count > 0)
                    {
                        // Locks are taken in the order group table, GroupLock, MonitoringEntries,
                        // the same order ListParametersInMonitoringGroup uses; keeping one order
                        // across these paths avoids them deadlocking on each other.
                        foreach (MonitoringGroup monitoringGroup in MonitoringGroups.Entries)
                        {
                            var groupLockCnt = ++monitoringGroup.GroupLockCnt ;
                            _log.Sync(SyncSteps.LockReqest, "GroupLock", monitoringGroup.GroupLock.GetHashCode(), groupLockCnt);
                            lock (monitoringGroup.GroupLock)
                            {
                                _log.Sync(SyncSteps.LockAccquired, "GroupLock", monitoringGroup.GroupLock.GetHashCode(), groupLockCnt);
                                var monitoringEntriesLockCnt = ++monitoringGroup.MonitoringEntriesLockCnt ;
                                _log.Sync(SyncSteps.LockReqest, "MonitoringEntries", monitoringGroup.MonitoringEntries.GetHashCode(), monitoringEntriesLockCnt);
                                lock (monitoringGroup.MonitoringEntries)
                                {
                                    _log.Sync(SyncSteps.LockAccquired, "MonitoringEntries", monitoringGroup.MonitoringEntries.GetHashCode(), monitoringEntriesLockCnt);
                                    _log.Std("list", monitoringGroup.Handle, monitoringGroup.HandleClient, monitoringGroup.IsActive, monitoringGroup.RefreshCycle, monitoringGroup.MonitoringEntries.Entries.Count);
                                }
                                // The release is logged after the lock block has ended, so the
                                // Sync trace shows the lock as held until the block has exited.
                                _log.Sync(SyncSteps.LockReleased, "MonitoringEntries", monitoringGroup.MonitoringEntries.GetHashCode(), monitoringEntriesLockCnt);
                            }
                            _log.Sync(SyncSteps.LockReleased, "GroupLock", monitoringGroup.GroupLock.GetHashCode(), groupLockCnt);
                        }
                    }
                    else
                    {
                        _log.Std("no monitoring groups");
                    }
                }
                _log.Sync(SyncSteps.LockReleased, "MonitoringGroups", MonitoringGroups.GetHashCode (), lockCnt);
            }
        }
        /// <summary>
        /// Logs every parameter entry of one group (entry handle, parameter id, entry client
        /// handle), or a reason when there is nothing to list, and runs only when the Neop log
        /// level is released. Unlike GetMonitoringGroup it makes no client ownership check, so any
        /// group handle can be listed.
        /// </summary>
        public void ListParametersInMonitoringGroup(ListParametersInMonitoringGroupRequest request)
        {
            if (_log.NeopReleased)
            {
                byte lockCnt = ++MonitoringGroupsLockCnt;
                _log.Sync(SyncSteps.LockReqest, "MonitoringGroups", MonitoringGroups.GetHashCode (), lockCnt);
                lock (MonitoringGroups)
                {
                    _log.Sync(SyncSteps.LockAccquired, "MonitoringGroups", MonitoringGroups.GetHashCode (), lockCnt);
                    if (MonitoringGroups.Entries.Count > 0)
                    {
                        // An unknown handle comes back as null here and is logged as invalid
                        // rather than listed.
                        MonitoringGroup monitoringGroup = MonitoringGroups[request.HandleGroup];
                        if (monitoringGroup != null)
                        {
                            var groupLockCnt = ++monitoringGroup.GroupLockCnt ;
                            _log.Sync(SyncSteps.LockReqest, "GroupLock", monitoringGroup.GroupLock.GetHashCode(), groupLockCnt);
                            lock (monitoringGroup.GroupLock)
                            {
                                _log.Sync(SyncSteps.LockAccquired, "GroupLock", monitoringGroup.GroupLock.GetHashCode(), groupLockCnt);
                                var monitoringEntriesLockCnt = ++monitoringGroup.MonitoringEntriesLockCnt ;
                                _log.Sync(SyncSteps.LockReqest, "MonitoringEntries", monitoringGroup.MonitoringEntries.GetHashCode(), monitoringEntriesLockCnt);
                                lock (monitoringGroup.MonitoringEntries)
                                {
                                    _log.Sync(SyncSteps.LockAccquired, "MonitoringEntries", monitoringGroup.MonitoringEntries.GetHashCode(), monitoringEntriesLockCnt);
                                    if (monitoringGroup.MonitoringEntries.Entries.Count > 0)
                                    {
                                        foreach (MonitoringEntry monitoringEntry in monitoringGroup.MonitoringEntries.Entries)
                                        {
                                            _log.Neop("list", monitoringGroup.Handle, monitoringGroup.HandleClient, monitoringEntry.Handle, monitoringEntry.Parameter.Id, monitoringEntry.HandleClient);
                                        }
                                    }
                                    else
                                    {
                                        _log.Neop("no parameters", monitoringGroup.Handle, monitoringGroup.HandleClient);
                                    }
                                }
                                _log.Sync(SyncSteps.LockReleased, "MonitoringEntries", monitoringGroup.MonitoringEntries.GetHashCode(), monitoringEntriesLockCnt);
                            }
                            _log.Sync(SyncSteps.LockReleased, "GroupLock", monitoringGroup.GroupLock.GetHashCode(), groupLockCnt);
                        }
                        else
                        {
                            _log.Neop("invalid handle", request.HandleGroup);
                        }
                    }
                    else
                    {
                        _log.Neop("no monitoring groups", request.HandleGroup);
                    }
                }
                _log.Sync(SyncSteps.LockReleased, "MonitoringGroups", MonitoringGroups.GetHashCode (), lockCnt);
            }
        }

        /// <summary>
        /// Looks up a group on behalf of a client: the table lock is held only for the lookup, and
        /// the ownership check runs after it is released. Returns an error result with 0xDDE10002
        /// for an unknown handle or 0xDDE1000B when the group belongs to another client, otherwise
        /// a result wrapping the group.
        /// </summary>
        internal GetMonitoringGroupResult GetMonitoringGroup(uint handleClient, uint handleMonitoringGroup)
        {
            MonitoringGroup monitoringGroup;
            var lockCnt = ++MonitoringGroupsLockCnt;
            _log.Sync(SyncSteps.LockReqest, "MonitoringGroups", MonitoringGroups.GetHashCode (), lockCnt);
            lock (MonitoringGroups)
            {
                _log.Sync(SyncSteps.LockAccquired, "MonitoringGroups", MonitoringGroups.GetHashCode (), lockCnt);
                // An unknown handle is logged by Abort in the overload and again below, so it
                // shows up twice in the log.
                monitoringGroup =  GetMonitoringGroup(handleMonitoringGroup);
            }
            _log.Sync(SyncSteps.LockReleased, "MonitoringGroups", MonitoringGroups.GetHashCode (), lockCnt);
            if (monitoringGroup == null)
            {
                _log.Abort("invalid goup", handleMonitoringGroup, 0xDDE10002u);
                return new GetMonitoringGroupResult(new Error(0xDDE10002u, 4096u));
            }
            else if (monitoringGroup.HandleClient != handleClient)
            {
                _log.Abort("invalid client", monitoringGroup.HandleClient, handleClient, 0xDDE1000Bu);
                return new GetMonitoringGroupResult(new Error(0xDDE1000Bu, 4096u));
            }
            else
            {
                _log.Dbg("found", handleMonitoringGroup);
                return new GetMonitoringGroupResult(monitoringGroup);
            }
        }
        /// <summary>
        /// Takes no lock of its own; in the overload above it runs under the MonitoringGroups lock.
        /// Returns null for an unknown handle after logging it.
        /// </summary>
        internal MonitoringGroup GetMonitoringGroup(uint handleMonitoringGroup)
        {
            MonitoringGroup monitoringGroup = MonitoringGroups[handleMonitoringGroup];
            if (monitoringGroup == null)
            {
                _log.Abort("invalid goup", handleMonitoringGroup, 0xDDE10002u);
                return null;
            }
            else
            {
                _log.Dbg("found", handleMonitoringGroup);
                return monitoringGroup;
            }
        }
    }
}
