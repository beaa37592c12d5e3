/*
 * Collects, for one driver, the parameters that due monitoring groups want read, and later routes
 * that driver's read results back into the matching monitoring entries. CollectMonitoringEntries
 * has to run before UpdateMonitoringEntries, because it builds the MonitoringEntryManager that the
 * update uses to map a parameter address back to group and entry handles. Nested locks are always
 * taken in the order server.MonitoringGroups, then a group's GroupLock, then its
 * MonitoringEntries. Each acquire and release is traced through Log.RSync with a byte step
 * counter. ParameterData and WriteParameterData describe a read or write target: driver,
 * connection, parameter and, for writes, a value.
 */
namespace Soltano.Service.Worker
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Soltano.Driver.Contracts;
    using Soltano.Logger.Contracts;
    using Soltano.Service.Contracts;

    /// <summary>
    /// Holds the read list built for one driver pass and the manager needed to match that pass's
    /// results back to entries.
    /// </summary>
    public class MonitoringData
    {
        protected readonly ISoltanoLog Log;
        /// <summary>
        /// Combined with a per-call category in every log call of this class.
        /// </summary>
        private const LogCat LogMask = LogCat.Init | LogCat.Service;

        /// <summary>
        /// Readrequests to be sent to driver
        /// </summary>
        public readonly List<ParameterData> ReadRequests = new();

        public bool HasReadRequests => ReadRequests.Count > 0;

        /// <summary>
        /// Created unsignaled; as an AutoResetEvent, each Set releases one waiting thread and then
        /// resets itself.
        /// </summary>
        public AutoResetEvent ImmediateUpdateEvent { get; }

        /// <summary>
        /// Replaced on every CollectMonitoringEntries call and read by UpdateMonitoringEntries, so
        /// results must be matched against the mapping of the same pass.
        /// </summary>
        private MonitoringEntryManager _monitoringEntryManager;

        public MonitoringData(ISoltanoLog log)
        {
            Log = log;
            ImmediateUpdateEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// A group is due when now &gt;= LastRefresh + RefreshCycle - driver cycle, so the driver
        /// cycle acts as a lead time. Example: RefreshCycle 1000 ms, driver cycle 100 ms,
        /// LastRefresh at 00.000: at 00.950 the left side is 59.900, not later than 59.950, so the
        /// group is handled; at 00.850 it is 59.900 &gt; 59.850, so it is skipped.
        /// </summary>
        private bool CheckGroupContext(MonitoringGroup group, Driver driver, DateTime now)
        {
            if (!group.IsActive)
            {
                Log.RNeop?.Neop("skip inactive group", group.Handle, LogMask, LogCat.Monitoring);
                return false;
            }

            // "N0" prints the cycle in whole milliseconds with group separators; "ss.fff" shows
            // only seconds and milliseconds of the last refresh.
            Log.RDbg?.Dbg("MonitorTiming: start", group.Handle, group.RefreshCycle.TotalMilliseconds.ToString("N0"), group.LastRefresh.ToString("ss.fff"), LogMask, LogCat.Monitoring);

            var timeDiff = now - group.RefreshCycle;
            if (group.LastRefresh - driver.MonitoringRefreshCycle > timeDiff)
            {
                Log.RNeop?.Neop("skip group on timing", group.Handle, LogMask, LogCat.Monitoring);
                return false;
            }

            Log.RNeop?.Neop("handle group", group.Handle, LogMask, LogCat.Monitoring);
            return true;
        }

        /// <summary>
        /// Accepts an entry only if its channel exists, that channel's driver is the driver of this
        /// pass, and its connection exists. A missing channel or connection is logged as an error,
        /// while a driver mismatch is only logged at Neop level.
        /// </summary>
        private bool CheckEntryContext(MonitoringEntry entry, Driver driver, SoltanoServerWorker server)
        {
            uint monitoringEntryHandle = entry.Handle;
            uint handleGroup = entry.HandleGroup;
            uint handleChannel = entry.HandleChannel;
            var channel = server.GetChannel(handleChannel);
            if (channel == null)
            {
                Log.ROn?.Error("leave, channel not found", handleGroup, monitoringEntryHandle, handleChannel, LogMask, LogCat.Driver);
                return false;
            }

            if (driver != channel.Driver)
            {
                Log.RNeop?.Neop("leave, driver doesn't match", handleGroup, monitoringEntryHandle, channel.Driver.Name, driver.Name, LogMask, LogCat.EVIC);
                return false;
            }

            uint handleConnection = entry.HandleConnection;
            var connection = server.GetConnection(handleConnection);
            if (connection == null)
            {
                Log.ROn?.Error("leave, connection not found", handleGroup, monitoringEntryHandle, handleConnection, LogMask, LogCat.Connection);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies monitoring data into driver readrequest list.
        /// READRequest list is cleared before adding new monitoringdata
        /// </summary>
        /// <param name="driver"></param>
        /// <param name="server"></param>
        /// <returns>Count of added monitoring entries</returns>
        public uint CollectMonitoringEntries(Driver driver, SoltanoServerWorker server)
        {
            Log.RNeop?.Neop("enter", LogMask, LogCat.EnterLeave);

            // Cleared first so that requests of the previous pass are not sent again.
            ReadRequests.Clear();

            // A fresh manager per pass drops the previous address-to-entry mapping; it is given
            // this instance and the server, driver and log.
            _monitoringEntryManager = new(server, driver, this, Log);
            // Starts at zero, so with no groups or no accepted entries the method returns 0.
            MonitoringEntryCounters counters = new();

            // The byte counter wraps from 255 to 0; the step only pairs the AcquireAsSource,
            // Acquired and Released trace lines of one lock use.
            byte groupsStep = ++server.MonitoringGroupsLockCnt;
            Log.RSync?.Sync(SyncSteps.AcquireAsSource, "MonitoringGroups", server.MonitoringGroups.GetHashCode(), groupsStep);
            lock (server.MonitoringGroups)
            {
                Log.RSync?.Sync(SyncSteps.Acquired, "MonitoringGroups", server.MonitoringGroups.GetHashCode(), groupsStep);

                // select monitoringgroup from server, add Driver to list for all parameters to monitor.
                foreach (var monitoringGroup in server.MonitoringGroups.Entries)
                {
                    byte groupStep = ++monitoringGroup.GroupLockCnt;
                    Log.RSync?.Sync(SyncSteps.AcquireAsSource, "GroupLock", monitoringGroup.GroupLock.GetHashCode(), groupStep);
                    lock (monitoringGroup.GroupLock)
                    {
                        Log.RSync?.Sync(SyncSteps.Acquired, "GroupLock", monitoringGroup.GroupLock.GetHashCode(), groupStep);
                        // Reset for every group, skipped ones included, and set back to this
                        // instance only for groups handled in this pass.
                        monitoringGroup.CurrentMonitoringData = null;
                        var now = DateTime.Now;
                        if (CheckGroupContext(monitoringGroup, driver, now))
                        {
                            // Emptied at the start of each handled pass; UpdateMonitoringEntries
                            // checks it to tell a removed entry from an unknown one.
                            monitoringGroup.CurrentlyRemovedMonitoringEntries.Clear();
                            // Set before the entries are processed, so the group counts as
                            // refreshed even if none of its entries is added.
                            monitoringGroup.LastRefresh = now;
                            monitoringGroup.CurrentMonitoringData = this;

                            byte entriesStep = ++monitoringGroup.MonitoringEntriesLockCnt;
                            Log.RSync?.Sync(SyncSteps.AcquireAsSource, "MonitoringEntries", monitoringGroup.MonitoringEntries.GetHashCode(), entriesStep);
                            lock (monitoringGroup.MonitoringEntries)
                            {
                                Log.RSync?.Sync(SyncSteps.Acquired, "MonitoringEntries", monitoringGroup.MonitoringEntries.GetHashCode(), entriesStep);
                                foreach (var entry in monitoringGroup.MonitoringEntries.Entries)
                                {
                                    // Rejected entries are skipped silently here;
                                    // CheckEntryContext has already logged the reason.
                                    if (!CheckEntryContext(entry, driver, server))
                                    {
                                        continue;  // Next entry in MonitoringEntries from MonitoringGroup
                                    }

                                    // Add MonitoringEntry to ReadRequests (one address per device (peid,peai or systembus) can be used only once)
                                    counters = _monitoringEntryManager.AddToReadList(entry);
                                }

                                Log.RSync?.Sync(SyncSteps.Released, "MonitoringEntries", monitoringGroup.MonitoringEntries.GetHashCode(), entriesStep);
                            }
                        }
                    }
                    Log.RSync?.Sync(SyncSteps.Released, "GroupLock", monitoringGroup.GroupLock.GetHashCode(), groupStep);
                }
            }
            Log.RSync?.Sync(SyncSteps.Released, "MonitoringGroups", server.MonitoringGroups.GetHashCode(), groupsStep);

            // counters is replaced, not summed, by each AddToReadList call, so the logged and
            // returned values are those of the last call.
            Log.RStd?.Std("leave", driver.Name, counters.CheckedEntries, counters.AddedEntries, LogMask, LogCat.EnterLeave);
            // Returns CheckedEntries; AddedEntries is only written to the log.
            return counters.CheckedEntries;
        }

        /// <summary>
        /// For each driver result, finds the connection, computes the parameter address, asks the
        /// manager which group and entry handles requested that address, and stores the result in
        /// every such entry. Returns the number of entries that received a result, successful or
        /// not.
        /// </summary>
        public uint UpdateMonitoringEntries(ReadParametersResult driverResult, DateTime timeStamp, SoltanoServerWorker server)
        {
            bool hasNoGroup;
            {
                // The groups lock is held only for the emptiness check and released before
                // processing, so groups removed later show up as null lookups below.
                byte groupsStep = ++server.MonitoringGroupsLockCnt;
                Log.RSync?.Sync(SyncSteps.AcquireAsSource, "MonitoringGroups", server.MonitoringGroups.GetHashCode(), groupsStep);
                lock (server.MonitoringGroups)
                {
                    Log.RSync?.Sync(SyncSteps.Acquired, "MonitoringGroups", server.MonitoringGroups.GetHashCode(), groupsStep);
                    hasNoGroup = server.MonitoringGroups.IsEmpty;
                }

                Log.RSync?.Sync(SyncSteps.Released, "MonitoringGroups", server.MonitoringGroups.GetHashCode(), groupsStep);
            }

            // With no groups the manager is never consulted and 0 is returned.
            if (hasNoGroup)
            {
                Log.RNeop?.Neop("skip, no group", 0, LogMask, LogCat.EnterLeave);
                return 0;
            }

            Log.RNeop?.Neop("enter", driverResult.ReadResults.Count, driverResult.Error.ErrorCode, LogMask, LogCat.EnterLeave);

            uint entriesUpdated = 0;
            // Maps a connection Id to the number of entry results that reported DrvNetSlaveOffline
            // in this call.
            Dictionary<string, int> offlineDevices = new();
            foreach (var parameterResult in driverResult.ReadResults)
            {
                // Find monitoringEntries for each parameter from driver-result
                var connection = server.GetConnection(parameterResult.Parameter.HandleConnection);

                if (connection != null)
                {
                    // Computed the same way for lookup as for collection, so the address is the
                    // key that ties a result to its requesting entries.
                    string parameterAddress = MonitoringEntryManager.GetParameterAddress(connection, parameterResult.Parameter);
                    var entriesPerParameter = _monitoringEntryManager.GetEntriesPerParameter(parameterAddress);

                    // Keys are group handles; each maps to the entry handles within that group
                    // that asked for this address.
                    foreach (uint monitoringGroupHandle in entriesPerParameter.EntriesPerParameter.Keys)
                    {
                        try
                        {
                            var monitoringGroup = server.GetMonitoringGroup(monitoringGroupHandle);

                            // A group deleted since collection is skipped without logging.
                            if (monitoringGroup == null)
                            {
                                continue;
                            }

                            // Same lock order as in CollectMonitoringEntries: GroupLock, then
                            // MonitoringEntries.
                            byte groupStep = ++monitoringGroup.GroupLockCnt;
                            Log.RSync?.Sync(SyncSteps.AcquireAsSource, "GroupLock", monitoringGroup.GroupLock.GetHashCode(), groupStep);
                            lock (monitoringGroup.GroupLock)
                            {
                                Log.RSync?.Sync(SyncSteps.Acquired, "GroupLock", monitoringGroup.GroupLock.GetHashCode(), groupStep);
                                foreach (uint checkMonitoringEntryHandle in entriesPerParameter.EntriesPerParameter[monitoringGroupHandle])
                                {
                                    try
                                    {
                                        // The entries lock is taken and released once per entry
                                        // handle, not once per group.
                                        byte entriesStep = ++monitoringGroup.MonitoringEntriesLockCnt;
                                        Log.RSync?.Sync(SyncSteps.AcquireAsSource, "MonitoringEntries", monitoringGroup.MonitoringEntries.GetHashCode(), entriesStep);
                                        lock (monitoringGroup.MonitoringEntries)
                                        {
                                            Log.RSync?.Sync(SyncSteps.Acquired, "MonitoringEntries", monitoringGroup.MonitoringEntries.GetHashCode(), entriesStep);
                                            if (monitoringGroup.MonitoringEntries.ContainsKey(checkMonitoringEntryHandle))
                                            {
                                                var checkMonitoringEntry = monitoringGroup.MonitoringEntries[checkMonitoringEntryHandle];

                                                // Every found entry stores the result whatever its
                                                // outcome; the branches below only choose how it is
                                                // logged.
                                                checkMonitoringEntry.StoreNewResult(parameterResult, timeStamp);

                                                if (parameterResult.Success)
                                                {
                                                    Log.RNeop?.Neop(monitoringGroupHandle, checkMonitoringEntryHandle, parameterAddress, parameterResult.Value, parameterResult.Error.ErrorCode, LogMask, LogCat.MonitoringResults);
                                                }
                                                else if (parameterResult.Error.ErrorCode != (uint)DriverErrors.DrvNetSlaveOffline)
                                                {
                                                    Log.ROn?.Error(parameterAddress, monitoringGroupHandle, checkMonitoringEntryHandle, parameterResult.Error.ErrorCode, LogMask, LogCat.MonitoringErrors);
                                                }
                                                else
                                                {
                                                    // DrvNetSlaveOffline:
                                                    // Store failing connections since device (slave or netprogram) is offline.
                                                    // At the end of the complete update a summary will be printed to LLT: In the 'normal' case (not failing) no prints occur
                                                    string offlineDevicesKey = server.GetConnection(parameterResult.Parameter.HandleConnection).Id;
                                                    // Example: three entries on connection "A" report
                                                    // offline, so offlineDevices["A"] ends at 3 and one
                                                    // summary line is printed for "A".
                                                    if (offlineDevices.Keys.Contains(offlineDevicesKey))
                                                    {
                                                        ++offlineDevices[offlineDevicesKey];
                                                    }
                                                    else
                                                    {
                                                        offlineDevices.Add(server.GetConnection(parameterResult.Parameter.HandleConnection).Id, 1);
                                                    }
                                                }

                                                // Counts failures as well as successes, so the
                                                // return value is stored results, not good values.
                                                entriesUpdated++;
                                            }
                                            else if (!monitoringGroup.CurrentlyRemovedMonitoringEntries.Contains(checkMonitoringEntryHandle))
                                            {
                                                // An entry missing from the group but not listed as
                                                // removed in this pass is unexpected and logged as
                                                // an error.
                                                Log.ROn?.Error("not found", monitoringGroupHandle, checkMonitoringEntryHandle, parameterAddress, LogMask, LogCat.MonitoringErrors);
                                            }
                                            else
                                            {
                                                // Entries removed since collection are expected to
                                                // be missing and are only logged at Neop level.
                                                Log.RNeop?.Neop("removed", monitoringGroupHandle, checkMonitoringEntryHandle, parameterAddress, LogMask, LogCat.MonitoringErrors);
                                            }
                                        }
                                        Log.RSync?.Sync(SyncSteps.Released, "MonitoringEntries", monitoringGroup.MonitoringEntries.GetHashCode(), entriesStep);
                                    }
                                    catch (Exception)
                                    {
                                        // An exception for one entry is logged and the loop goes
                                        // on with the next entry handle; the Released trace line
                                        // for that lock use is then not written.
                                        Log.ROn?.Error("not found", monitoringGroupHandle, checkMonitoringEntryHandle, parameterAddress, LogMask, LogCat.MonitoringErrors);
                                    }
                                }
                            }
                            Log.RSync?.Sync(SyncSteps.Released, "GroupLock", monitoringGroup.GroupLock.GetHashCode(), groupStep);
                        }
                        catch (Exception)
                        {
                            // Any exception escaping a group's processing is logged and the next
                            // group handle is tried.
                            Log.ROn?.Error("group not found", parameterAddress, monitoringGroupHandle, LogMask, LogCat.Monitoring);
                            continue;
                        }
                    }
                }
                else
                {
                    // Results whose connection handle no longer resolves are logged and skipped.
                    Log.ROn?.Error("invalid connection", parameterResult.Parameter.HandleConnection, LogMask, LogCat.MonitoringErrors);
                }
            }   // end foreach

            // Print offline devices, if available
            if (Log.OnReleased)
            {
                // Print DrvNetSlaveOffline collections
                if (offlineDevices.Count > 0)
                {
                    // One summary line per offline connection, carrying the count of affected
                    // entry results.
                    foreach (string device in offlineDevices.Keys)
                    {
                        // Called without the null-conditional form because the enclosing
                        // Log.OnReleased check already gates it.
                        Log.Error("offline", device, offlineDevices[device], (uint)DriverErrors.DrvNetSlaveOffline, LogMask, LogCat.MonitoringNetOffline);
                    }
                }
                Log.Neop("leave", entriesUpdated, LogMask, LogCat.EnterLeave);
            }

            // Zero when no result matched a live entry.
            return entriesUpdated;
        }
    }

    /// <summary>
    /// A read target for a driver: the connection, by Id and handle, and the parameter to read, or
    /// an error result from the base constructors.
    /// </summary>
    public class ParameterData : ServerResult
    {
        public ParameterData(Driver driver, string connectionId, uint handleConnection, Parameter parameter)
        {
            Driver = driver;
            ConnectionId = connectionId;
            HandleConnection = handleConnection;
            Parameter = parameter;
        }

        /// <summary>
        /// Copies the four target properties only; state held by the ServerResult base is not taken
        /// over.
        /// </summary>
        public ParameterData(ParameterData parameterData)
        {
            Driver = parameterData.Driver;
            ConnectionId = parameterData.ConnectionId;
            HandleConnection = parameterData.HandleConnection;
            Parameter = parameterData.Parameter;
        }

        /// <summary>
        /// Only the base error is set; Driver, ConnectionId and Parameter stay null and
        /// HandleConnection stays 0.
        /// </summary>
        public ParameterData(Error error)
            : base(error)
        {
        }

        /// <summary>
        /// Builds from another result through the base; the target properties stay unset.
        /// </summary>
        public ParameterData(ServerResult res)
            : base(res)
        {
        }

        public Driver Driver { get; }

        public string ConnectionId { get; }

        public uint HandleConnection { get; }

        public Parameter Parameter { get; }

        public override string ToString()
        {
            // InvariantCulture keeps the text independent of the machine's culture settings.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "Connection={0}, Parameter={1}", this.ConnectionId, this.Parameter);
        }
    }

    /// <summary>
    /// A ParameterData target extended with the value to write.
    /// </summary>
    public class WriteParameterData : ParameterData
    {
        /// <summary>
        /// Target properties come from the copy constructor, so any base result state of
        /// parameterData is not carried over.
        /// </summary>
        public WriteParameterData(ParameterData parameterData, object value)
            : base(parameterData)
        {
            Value = value;
        }

        /// <summary>
        /// Error-only form; Value stays null.
        /// </summary>
        public WriteParameterData(Error error)
            : base(error)
        {
        }

        public object Value { get; }

        public override string ToString()
        {
            // Same format as ParameterData with the value appended, also culture-invariant.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "Connection={0}, Parameter={1}, Value={2}", this.ConnectionId, this.Parameter, this.Value);
        }
    }
}
