/*
 * Groups monitoring entries by parameter address so that each distinct parameter on a connection
 * gets exactly one read request in the parent's ReadRequests, however many groups and entries want
 * its value. AddToReadList builds the address, creates the read request the first time that
 * address appears, and records the group and entry handles under it. GetEntriesPerParameter later
 * maps an address back to those handles and returns null for addresses AddToReadList never
 * registered. One counters object is shared across all calls, so its totals grow over the
 * manager's lifetime.
 */
using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;

namespace Soltano.Service.Worker
{
    /// <summary>
    /// AddToReadList returns the same instance on every call, so callers see running totals rather
    /// than per-call values.
    /// </summary>
    internal class MonitoringEntryCounters
    {
        /// <summary>
        /// Incremented on every AddToReadList call, duplicates included, while AddedEntries grows
        /// only when a new parameter address creates a read request.
        /// </summary>
        public uint CheckedEntries;
        public uint AddedEntries;
    }

    internal class MonitoringEntriesPerParameter
    {
        /// <summary>
        /// Maps a group handle to the entry handles in that group that share one parameter.
        /// </summary>
        public Dictionary<uint, List<uint>> EntriesPerParameter;

        public MonitoringEntriesPerParameter()
        {
            EntriesPerParameter = new Dictionary<uint, List<uint>>();
        }

        /// <summary prefix="R">
        /// Register monitoring entry
        /// </summary>
        /// <param name="handleGroup">group handle</param>
        /// <param name="handleEntry">entry handle</param>
        /// <example>
        /// <code>
        /// MonitoringEntriesPerParameter mepp = new MonitoringEntriesPerParameter(handleGroup: 1, handleEntry: 44)
        /// </code>
        /// </example>
        public MonitoringEntriesPerParameter(uint handleGroup, uint handleEntry)
        {
            EntriesPerParameter = new Dictionary<uint, List<uint>>();
            AddGroup(handleGroup, handleEntry);
        }

        /// <summary prefix="R">
        /// Register group
        /// </summary>
        /// <param name="handleGroup">group handle</param>
        /// <param name="handleEntry">entry handle</param>
        /// <example>
        /// <code>
        /// MonitoringEntriesPerParameter mepp;
        /// mepp.AddGroup(handleGroup: 4, handleEntry: 67)
        /// </code>
        /// </example>
        public void AddGroup(uint handleGroup, uint handleEntry)
        {
            // Dictionary.Add throws if the group already exists, which is why AddToReadList checks
            // ContainsKey before calling this.
            EntriesPerParameter.Add(handleGroup, new List<uint>());
            AddEntry(handleGroup, handleEntry);
        }

        /// <summary prefix="R">
        /// Register monitoring entry
        /// </summary>
        /// <param name="handleGroup">group handle</param>
        /// <param name="handleEntry">entry handle</param>
        /// <example>
        /// <code>
        /// MonitoringEntriesPerParameter mepp;
        /// mepp.AddEntry(handleGroup: 3, handleEntry: 17)
        /// </code>
        /// </example>
        public void AddEntry(uint handleGroup, uint handleEntry)
        {
            // The indexer throws KeyNotFoundException for an unregistered group, so AddGroup must
            // have run for this group first.
            EntriesPerParameter[handleGroup].Add(handleEntry);
        }
    }

    internal class MonitoringEntryManager
    {
        private readonly SoltanoServerWorker _server;
        private readonly Driver _driver;
        private readonly MonitoringData _parent;
        private readonly MonitoringEntryCounters _counters;

        public MonitoringEntryManager(SoltanoServerWorker server, Driver driver, MonitoringData parent, ISoltanoLog log)
        {
            _server = server;
            _driver = driver;
            _parent = parent;
            _counters = new MonitoringEntryCounters();
            _log = log;
        }

        // ReSharper disable once InconsistentNaming
        private readonly ISoltanoLog _log;
        private const LogCat LogMask = LogCat.Monitoring | LogCat.ReadItem | LogCat.Neop;
        /// <summary>
        /// Keyed by the address from GetParameterAddress, so entries that differ only in group or
        /// entry handle share one value.
        /// </summary>
        private readonly ConcurrentDictionary<string, MonitoringEntriesPerParameter> _entriesPerParameter = new ConcurrentDictionary<string, MonitoringEntriesPerParameter>();

        public static string GetParameterAddress(Connection connection, Parameter parameter)
        {
            // Connection Id "A", index 5, subindex 2 and data type value 3 give "A/pari5s2d3", and
            // the D format writes each part as plain digits without padding.
            return string.Format(CultureInfo.InvariantCulture, "{0}/pari{1:D}s{2:D}d{3:D}", connection.Id, parameter.Index, parameter.SubIndex, parameter.DataType);
        }

        /// <summary>
        /// Prepare monitoring entry for process values read, store mapping per parameter internally
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public MonitoringEntryCounters AddToReadList(MonitoringEntry entry)
        {
            _counters.CheckedEntries++;
            var handle = entry.Handle;
            var handleGroup = entry.HandleGroup;
            var handleConnection = entry.HandleConnection;
            var connection = _server.GetConnection(handleConnection);
            var parameter = entry.Parameter;
            // key to lookup the parameter address
            var parameterAddress = GetParameterAddress(connection, parameter);
            // Only this branch adds a read request, so a second entry for the same address adds no
            // extra read.
            if (_entriesPerParameter.ContainsKey(parameterAddress) == false)
            {
                var parameterData = new ParameterData(_driver, connection.Id,  handleConnection, parameter);
                _parent.ReadRequests.Add(parameterData);
                _counters.AddedEntries++;
                _entriesPerParameter.TryAdd(parameterAddress, new MonitoringEntriesPerParameter(handleGroup, handle));
                _log.RNeop?.Neop("register unknown parameter", handleGroup, handle, parameterAddress, LogMask);
            }
            else if (_entriesPerParameter[parameterAddress].EntriesPerParameter.ContainsKey(handleGroup) == false)
            {
                // The address is known but this group is new, so the group gets its own list that
                // starts with this entry.
                _entriesPerParameter[parameterAddress].AddGroup(handleGroup, handle);
                _log.RNeop?.Neop("register unknown group", handleGroup, handle, parameterAddress, LogMask);
            }
            else if (_entriesPerParameter[parameterAddress].EntriesPerParameter[handleGroup].Contains(handle) == false)
            {
                // Group and address are known, so the entry is appended to the existing list.
                _entriesPerParameter[parameterAddress].AddEntry(handleGroup, handle);
                _log.RNeop?.Neop("register unknown entry", handleGroup, handle, parameterAddress, LogMask);
            }
            else
            {
                // An exact repeat of address, group and entry changes nothing except
                // CheckedEntries, which was already incremented, and the method returns before the
                // "leave" log.
                _log.ROn?.Error("duplicated entry", handleGroup, handle, parameterAddress, LogMask);
                return _counters;
            }
            _log.RNeop?.Neop("leave", handleGroup, handle, parameterAddress, _counters.AddedEntries, _counters.CheckedEntries, LogMask);
            return _counters;
        }

        public MonitoringEntriesPerParameter GetEntriesPerParameter(string parameterAddress)
        {
            if (_entriesPerParameter.ContainsKey(parameterAddress) == false)
            {
                _log.ROn?.Error("unknown parameter", parameterAddress, LogMask);
                // Callers receive null for an unregistered address and must check for it before
                // using the result.
                return null;
            }
            return _entriesPerParameter[parameterAddress];
        }
    }
}
