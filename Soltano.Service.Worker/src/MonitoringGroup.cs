/*
 * Groups the monitoring entries a client has registered under one refresh cycle and one dead band,
 * and offers locked add, lookup, remove, harvest and clean-up over them. Every access to the entry
 * dictionary first takes GroupLock and then locks MonitoringEntries itself, always in that order.
 * Each lock attempt, entry and exit is logged with a per-lock byte counter. GetUpdatedResults
 * collects only entries that report a new result, and CleanUp removes each entry through Remove.
 * SetImmediateRefresh backdates the refresh time and signals the drivers of the channels the
 * entries use.
 */
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;
using System;
using System.Collections.Generic;

namespace Soltano.Service.Worker
{
    /// <summary>
    /// Implements IManagedEntry, so its Handle is assigned later through SetHandle rather than by
    /// the constructor.
    /// </summary>
    internal class MonitoringGroup : IManagedEntry
    {
        private readonly ISoltanoLog _log;
        /// <summary>
        /// Categories attached to every log call in this class, combined per call with a frequency
        /// category such as Rare, Frequent or Cyclic.
        /// </summary>
        private const LogCat LogMask = LogCat.Group | LogCat.MonitoringData;
        /// <summary>
        /// Entry store keyed by handle; it doubles as the inner lock object and is always locked
        /// while GroupLock is already held.
        /// </summary>
        internal readonly ManagedDictionary<MonitoringEntry> MonitoringEntries = new ManagedDictionary<MonitoringEntry>();
        /// <summary>
        /// Incremented before each MonitoringEntries lock so that the attempt, enter and leave log
        /// lines of one acquisition share a number; being a byte, it wraps from 255 to 0.
        /// </summary>
        internal byte MonitoringEntriesLockCnt;
        internal readonly System.Collections.ObjectModel.Collection<uint> CurrentlyRemovedMonitoringEntries = new System.Collections.ObjectModel.Collection<uint>();
        /// <summary>
        /// Dead band in parts per thousand, handed unchanged to each entry that Add creates.
        /// </summary>
        private readonly uint _deadBandPerMill;
        /// <summary>
        /// Same tagging counter as MonitoringEntriesLockCnt, but for GroupLock acquisitions.
        /// </summary>
        internal byte GroupLockCnt;
        /// <summary>
        /// Outer lock; any code that also locks MonitoringEntries must take this one first to keep
        /// the lock order used throughout this class.
        /// </summary>
        internal readonly object GroupLock = new object();

        public uint Handle { get; private set; }
        public DateTime TimeStamp { get; private set; }
        public bool IsActive { get; set; }
        public TimeSpan RefreshCycle { get; set; }
        public DateTime LastRefresh { get; set; }
        public uint HandleClient { get; }
        public MonitoringData CurrentMonitoringData { get; set; }

        public MonitoringGroup(uint handleClient, uint refreshTime, uint deadBandPerMill, ISoltanoLog log)
        {
            HandleClient = handleClient;
            _log = log;
            IsActive = false;
            // refreshTime is in milliseconds, so 500 gives a 500 ms cycle; values above
            // int.MaxValue turn negative under the default unchecked cast.
            RefreshCycle = new TimeSpan(0, 0, 0, 0, (int)refreshTime);
            LastRefresh = DateTime.Now;
            CurrentMonitoringData = null;
            _deadBandPerMill = deadBandPerMill;
            // Sets TimeStamp before the log line below; Handle is still 0 at this point because
            // SetHandle has not run yet.
            RefreshTimeStamp();

            _log.ROn?.On("new monitoring group", HandleClient, IsActive, RefreshCycle.TotalMilliseconds.ToString("N0"), _deadBandPerMill, LogMask, LogCat.Rare);
        }

        /// <summary>
        /// Explicit implementation, reachable only through IManagedEntry, so the private Handle
        /// setter is not exposed on the class itself.
        /// </summary>
        void IManagedEntry.SetHandle(uint handle)
        {
            Handle = handle;
            _log.RNeop?.Neop("enter/leave", Handle, LogMask, LogCat.Rare);
        }

        /// <summary>
        /// Records DateTime.Now, in local time, in TimeStamp.
        /// </summary>
        public void RefreshTimeStamp()
        {
            TimeStamp = DateTime.Now;
            _log.RDbg?.Dbg("enter/leave", Handle, LogMask, LogCat.Rare);
        }

        public uint Add(uint handleClient, uint handleChannel, Parameter parameter)
        {
            _log.RNeop?.Neop("enter", handleClient, handleChannel, Handle, parameter.Id, LogMask, LogCat.Frequent);
            // The entry is built outside the locks and captures this group's current Handle and
            // dead band; the locks only guard the insertion.
            MonitoringEntry e = new MonitoringEntry(handleClient, handleChannel, Handle, parameter, _deadBandPerMill, _log);
            uint result;
            int cnt;
            byte gLockCnt = ++GroupLockCnt;
            _log.RSync?.Sync(SyncSteps.AfterLockAttempt, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);
            lock (GroupLock)
            {
                _log.RSync?.Sync(SyncSteps.AfterLockEnter, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);
                byte lockCnt = ++MonitoringEntriesLockCnt;
                _log.RSync?.Sync(SyncSteps.AfterLockAttempt, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
                lock (MonitoringEntries)
                {
                    _log.RSync?.Sync(SyncSteps.AfterLockEnter, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
                    // The uint returned by the dictionary becomes Add's result, and the count is
                    // read under the same lock so that the log shows the size right after this
                    // insertion.
                    result = MonitoringEntries.Add(e);
                    cnt = MonitoringEntries.Entries.Count;
                }
                _log.RSync?.Sync(SyncSteps.AfterLockLeave, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
            }
            _log.RSync?.Sync(SyncSteps.AfterLockLeave, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);
            _log.RNeop?.Neop("leave", handleClient, handleChannel, Handle, parameter.Id, result, cnt, LogMask, LogCat.Frequent);
            return result;
        }

        public List<MonitoringParameterResult> GetUpdatedResults()
        {
            _log.RNeop?.Neop("enter", Handle, LogMask, LogCat.Cyclic);
            // Stays empty when no entry reports an update, so callers receive an empty list rather
            // than null.
            List<MonitoringParameterResult> results = new List<MonitoringParameterResult>();
            int cnt;

            byte gLockCnt = ++GroupLockCnt;
            _log.RSync?.Sync(SyncSteps.AfterLockAttempt, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);
            lock (GroupLock)
            {
                _log.RSync?.Sync(SyncSteps.AfterLockEnter, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);
                byte lockCnt = ++MonitoringEntriesLockCnt;
                _log.RSync?.Sync(SyncSteps.AfterLockAttempt, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
                lock (MonitoringEntries)
                {
                    _log.RSync?.Sync(SyncSteps.AfterLockEnter, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
                    foreach (MonitoringEntry entry in MonitoringEntries.Entries)
                    {
                        // Entries without a new result are skipped; each included entry becomes a
                        // result carrying the entry handle, its collected value and its last
                        // refresh time.
                        if (entry.HasUpdatedResult)
                        {
                            MonitoringParameterResult result = new MonitoringParameterResult(entry.Handle, entry.CollectLastResult(), entry.LastRefreshTimeStamp);
                            results.Add(result);
                            _log.RNeop?.Neop(Handle, result.Parameter.Id, result.Value, result.Error.ErrorCode, results.Count, LogMask, LogCat.Cyclic | LogCat.Frequent | LogCat.Data);
                        }
                    }
                    cnt = MonitoringEntries.Entries.Count;
                }
                _log.RSync?.Sync(SyncSteps.AfterLockLeave, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
            }
            _log.RSync?.Sync(SyncSteps.AfterLockLeave, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);

            _log.RStd?.Std("leave", Handle, cnt, results.Count, LogMask, LogCat.Cyclic);
            return results;
        }

        public bool Remove(uint handleMonitoringParameter, string connectionId)
        {
            _log.RNeop?.Neop("enter", Handle, handleMonitoringParameter, LogMask, LogCat.Frequent);
            // Starts true, so an unknown handle still returns true; only a failed dictionary
            // Remove yields false.
            bool result = true;
            MonitoringEntry entry;
            int cnt;

            byte gLockCnt = ++GroupLockCnt;
            _log.RSync?.Sync(SyncSteps.AfterLockAttempt, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);
            lock (GroupLock)
            {
                _log.RSync?.Sync(SyncSteps.AfterLockEnter, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);
                byte lockCnt = ++MonitoringEntriesLockCnt;
                _log.RSync?.Sync(SyncSteps.AfterLockAttempt, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
                lock (MonitoringEntries)
                {
                    _log.RSync?.Sync(SyncSteps.AfterLockEnter, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
                    // Lookup and removal happen within one lock hold, so no other thread can
                    // remove the entry in between.
                    entry = MonitoringEntries[handleMonitoringParameter];
                    if (entry != null)
                    {
                        result = MonitoringEntries.Remove(handleMonitoringParameter);
                    }
                    cnt = MonitoringEntries.Entries.Count;
                }
                _log.RSync?.Sync(SyncSteps.AfterLockLeave, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
            }
            _log.RSync?.Sync(SyncSteps.AfterLockLeave, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);
            // The entry reference outlives its removal, so the leave log can still print its
            // parameter id joined to the connection id.
            if (entry == null)
            {
                _log.ROn?.Warn("not found", Handle, handleMonitoringParameter, 0xDDE10003u, result, LogMask, LogCat.Frequent);
            }
            else
            {
                _log.RNeop?.Neop("leave", Handle, handleMonitoringParameter, $"{connectionId}\\{entry.Parameter.Id}", cnt, LogMask, LogCat.Frequent);
            }
            return result;
        }

        public MonitoringEntry GetMonitoringParameter(uint handleMonitoringParameter)
        {
            _log.RNeop?.Neop("enter", Handle, handleMonitoringParameter, LogMask, LogCat.Frequent);
            MonitoringEntry result;

            byte gLockCnt = ++GroupLockCnt;
            _log.RSync?.Sync(SyncSteps.AfterLockAttempt, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);
            lock (GroupLock)
            {
                _log.RSync?.Sync(SyncSteps.AfterLockEnter, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);
                byte lockCnt = ++MonitoringEntriesLockCnt;
                _log.RSync?.Sync(SyncSteps.AfterLockAttempt, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
                lock (MonitoringEntries)
                {
                    _log.RSync?.Sync(SyncSteps.AfterLockEnter, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
                    result = MonitoringEntries[handleMonitoringParameter];
                }
                _log.RSync?.Sync(SyncSteps.AfterLockLeave, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
            }
            _log.RSync?.Sync(SyncSteps.AfterLockLeave, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);
            // A null return means not found; it is logged at Abort level but not thrown, so
            // callers must check for null.
            if (result == null)
            {
                _log.ROn?.Abort("not found", Handle, handleMonitoringParameter, 0xDDE10002u, "null", LogMask, LogCat.Frequent);
            }
            else
            {
                _log.RNeop?.Neop("leave", Handle, handleMonitoringParameter, result.Parameter.Id, LogMask, LogCat.Frequent);
            }
            return result;
        }

        /// <summary>
        /// Resolves each entry's connection id from the parent for logging, falling back to
        /// "unknown", and returns false if any single Remove fails.
        /// </summary>
        public bool CleanUp(SoltanoServerWorker parent)
        {
            _log.RNeop?.Neop("enter", LogMask, LogCat.Rare);
            bool result = true;

            byte gLockCnt = ++GroupLockCnt;
            _log.RSync?.Sync(SyncSteps.AfterLockAttempt, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);
            lock (GroupLock)
            {
                _log.RSync?.Sync(SyncSteps.AfterLockEnter, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);
                byte lockCnt = ++MonitoringEntriesLockCnt;
                _log.RSync?.Sync(SyncSteps.AfterLockAttempt, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
                lock (MonitoringEntries)
                {
                    _log.RSync?.Sync(SyncSteps.AfterLockEnter, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
                    foreach (MonitoringEntry entry in MonitoringEntries.Entries)
                    {
                        string connectionId = "unknown";
                        GetConnectionResult gcr = parent.GetConnection(entry.HandleClient, entry.HandleConnection);
                        if (gcr.Success)
                        {
                            connectionId = gcr.Connection.Id;
                        }

                        // Remove takes GroupLock and MonitoringEntries again on the same thread;
                        // C# lock is reentrant, so this does not block.
                        if (!Remove(entry.Handle, connectionId))
                        {
                            result = false;
                        }
                    }
                }
                _log.RSync?.Sync(SyncSteps.AfterLockLeave, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
            }
            _log.RSync?.Sync(SyncSteps.AfterLockLeave, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);
            _log.RNeop?.Neop("leave", result, LogMask, LogCat.Rare);
            return result;
        }

        public void SetImmediateRefresh(SoltanoServerWorker server)
        {
            // Backdates LastRefresh by one full RefreshCycle, so a whole cycle has already
            // elapsed; for example, with a 1000 ms cycle at 12:00:05.000 it becomes 12:00:04.000.
            LastRefresh = DateTime.Now - RefreshCycle;
            // A set, so a channel shared by many entries is signalled only once.
            HashSet<Channel> channels = new HashSet<Channel>();

            byte gLockCnt = ++GroupLockCnt;
            _log.RSync?.Sync(SyncSteps.AfterLockAttempt, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);
            lock (GroupLock)
            {
                _log.RSync?.Sync(SyncSteps.AfterLockEnter, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);
                byte lockCnt = ++MonitoringEntriesLockCnt;
                _log.RSync?.Sync(SyncSteps.AfterLockAttempt, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
                lock (MonitoringEntries)
                {
                    _log.RSync?.Sync(SyncSteps.AfterLockEnter, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
                    foreach (MonitoringEntry entry in MonitoringEntries.Entries)
                    {
                        Channel channel = server.GetChannel(entry.HandleChannel);
                        if (channel != null)
                        {
                            channels.Add(channel);
                        }
                        else
                        {
                            // A channel that cannot be resolved is logged and skipped; the other
                            // channels are still collected and signalled.
                            _log.ROn?.Error("leave, channel not found", entry.HandleChannel, LogMask, LogCat.Error);
                        }
                    }
                }
                _log.RSync?.Sync(SyncSteps.AfterLockLeave, nameof(MonitoringEntries), MonitoringEntries.GetHashCode(), lockCnt);
            }
            _log.RSync?.Sync(SyncSteps.AfterLockLeave, nameof(GroupLock), GroupLock.GetHashCode(), gLockCnt);

            // Events are set only after both locks are released, so driver threads woken here do
            // not have to wait on locks held by this call.
            foreach (Channel channel in channels)
            {
                _log.RSync?.Sync(SyncSteps.AfterEventSet, nameof(channel.Driver.ImmediateUpdateEvent), channel.Driver.ImmediateUpdateEvent.GetHashCode(), null);
                channel.Driver.ImmediateUpdateEvent.Set();
            }
        }
    }
}
