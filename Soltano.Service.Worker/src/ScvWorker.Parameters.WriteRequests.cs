/*
 * Validates a client's batch of parameter write requests and groups the accepted ones by driver.
 * SortWriteRequestsByDriver walks the requested parameter/value pairs and calls
 * GetWriteParameterData to check each one. It appends accepted data to a per-driver list and flags
 * matching monitoring entries through TriggerMonitoringCallbackOnWrite, while rejected pairs go
 * into the caller's result collection and raise its error count. TriggerMonitoringCallbackOnWrite
 * shares the MonitoringGroups collection with other code and takes its locks nested, outermost
 * first. GetObjectSize serializes an object to measure its length only when the logger reports
 * OnReleased.
 */
using System.Collections.Generic;
using System.IO;
using Soltano.Logger;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;
using Error = Soltano.Service.Contracts.Error;

namespace Soltano.Service.Worker
{
    public partial class SoltanoServerWorker
    {
        /// <summary>
        /// Validates the requested parameter writes and sorts the valid ones into lists per driver.
        /// Invalid requests are added to the result list and counted as errors
        /// </summary>
        private Dictionary<Driver, List<WriteParameterData>> SortWriteRequestsByDriver(uint handleClient, IDictionary<Soltano.Service.Contracts.Parameter, object> parameterValues, ICollection<WriteParameterResult> writeResList, ref int errCnt)
        {
            // Lists are created only when needed, so a driver with no valid request gets no key,
            // and an input with no valid pairs yields an empty dictionary.
            Dictionary<Driver, List<WriteParameterData>> dictByDrv = new Dictionary<Driver, List<WriteParameterData>>();
            foreach (KeyValuePair<Soltano.Service.Contracts.Parameter, object> keyValuePair in parameterValues)
            {
                // Each pair is validated on its own and a failure doesn't stop the loop, so one
                // call can return accepted data and report errors at the same time.
                WriteParameterData writeParameterData = GetWriteParameterData(handleClient, keyValuePair.Key, keyValuePair.Value);
                if (writeParameterData.Success)
                {
                    // Keys use the Driver instance's equality, so requests for the same driver
                    // share one list and keep their input order.
                    if (!dictByDrv.TryGetValue(writeParameterData.Driver, out var lstByDriver))
                    {
                        _log.RDbg?.Dbg("new parameter/driver list", writeParameterData.Driver.Name);
                        lstByDriver = new List<WriteParameterData>();
                        dictByDrv.Add(writeParameterData.Driver, lstByDriver);
                    }

                    _log.RNeop?.Neop(writeParameterData.Driver.Name, writeParameterData.ConnectionId + "/" + writeParameterData.Parameter.Id, writeParameterData.Value);

                    lstByDriver.Add(writeParameterData);
                    // Matching monitoring entries are flagged as soon as the request passes
                    // validation, before the caller does anything with the returned lists.
                    TriggerMonitoringCallbackOnWrite(keyValuePair.Key);
                }
                else
                {
                    _log.ROn?.Error("invalid connection", handleClient, keyValuePair.Key.Id, writeParameterData.Error.ErrorCode);
                    // The failed parameter is reported with its validation error; errCnt is added
                    // to rather than reset, so the caller's earlier count carries over.
                    writeResList.Add(new WriteParameterResult(keyValuePair.Key, writeParameterData.Error));
                    ++errCnt;
                }
            }
            return dictByDrv;
        }

        /// <summary>
        /// Validate write request's parameter for connection, driver and device
        /// </summary>
        /// <param name="handleClient">client handle</param>
        /// <param name="writeParameter">ParameterForWrite object</param>
        /// <param name="value">value to write</param>
        /// <returns>write data of the parameter or the error of the validation</returns>
        private WriteParameterData GetWriteParameterData(uint handleClient, Soltano.Service.Contracts.Parameter writeParameter, object value)
        {
            // Connection, driver and device checks happen in GetParameterData, and its error is
            // passed back unchanged.
            ParameterData parameterData = GetParameterData(handleClient, writeParameter);
            if (parameterData.Failed)
            {
                _log.ROn?.Abort("parameter verification failed", writeParameter.Id, parameterData.Error);
                return new WriteParameterData(parameterData.Error);
            }
            // A null value is checked only after the parameter itself has validated, so
            // parameterData.Driver is available for the log line.
            if (value == null)
            {
                _log.ROn?.Abort("invalid value", writeParameter.Id, parameterData.Driver.Name, 0xDDE10008U);
                return new WriteParameterData(new Soltano.Service.Contracts.Error(0xDDE10008U, 0x1000));
            }
            _log.RNeop?.Neop("leave", parameterData.ConnectionId, parameterData.Driver.Name, writeParameter.Id, value);
            // The success result carries the validated parameter data together with the value to
            // write.
            return new WriteParameterData(parameterData, value);
        }

        /// <summary>
        /// When parameter write is requested, then this function gets called
        /// and sets the write flag of every monitoring entry of the written parameter
        /// </summary>
        /// <param name="parameter">written parameter</param>
        private void TriggerMonitoringCallbackOnWrite(Soltano.Service.Contracts.Parameter parameter)
        {
            // The byte-sized lock counters only tag the Sync log lines so that each request,
            // acquire and release entry can be matched; they wrap around, e.g. 255 + 1 cast to
            // byte gives 0.
            byte val = (byte)(MonitoringGroupsLockCnt + 1);
            MonitoringGroupsLockCnt = val;
            byte monitoringGroupsLockCnt = val;
            _log.RSync?.Sync(SyncSteps.RequestLockReq, nameof(MonitoringGroups), MonitoringGroups.GetHashCode(), monitoringGroupsLockCnt);
            // Locks nest in the order MonitoringGroups, then each group's GroupLock, then its
            // MonitoringEntries; other code taking these locks in a different order could
            // deadlock.
            lock (MonitoringGroups)
            {
                _log.RSync?.Sync(SyncSteps.RequestLockDone, nameof(MonitoringGroups), MonitoringGroups.GetHashCode(), monitoringGroupsLockCnt);
                foreach (MonitoringGroup monitoringGroup in MonitoringGroups.Entries)
                {
                    val = (byte)(monitoringGroup.GroupLockCnt + 1);
                    monitoringGroup.GroupLockCnt = val;
                    byte groupLockCnt = val;
                    _log.RSync?.Sync(SyncSteps.RequestLockReq, "GroupLock", monitoringGroup.GroupLock.GetHashCode(), groupLockCnt);
                    lock (monitoringGroup.GroupLock)
                    {
                        _log.RSync?.Sync(SyncSteps.RequestLockDone, "GroupLock", monitoringGroup.GroupLock.GetHashCode(), groupLockCnt);
                        val = (byte)(monitoringGroup.MonitoringEntriesLockCnt + 1);
                        monitoringGroup.MonitoringEntriesLockCnt = val;
                        byte monitoringEntriesLockCnt = val;
                        _log.RSync?.Sync(SyncSteps.RequestLockReq, "MonitoringEntries", monitoringGroup.MonitoringEntries.GetHashCode(), monitoringEntriesLockCnt);
                        lock (monitoringGroup.MonitoringEntries)
                        {
                            _log.RSync?.Sync(SyncSteps.RequestLockDone, "MonitoringEntries", monitoringGroup.MonitoringEntries.GetHashCode(), monitoringEntriesLockCnt);
                            foreach (MonitoringEntry monitoringEntry in monitoringGroup.MonitoringEntries.Entries)
                            {
                                // An entry matches only when both the connection handle and the
                                // parameter Id equal those of the written parameter, so the same
                                // Id on another connection is left alone; every match in every
                                // group is flagged.
                                if (monitoringEntry.Parameter.HandleConnection == parameter.HandleConnection && monitoringEntry.Parameter.Id == parameter.Id)
                                {
                                    _log.RStd?.Std(parameter.HandleConnection, parameter.Id);
                                    monitoringEntry.SetWriteFlag(true);
                                }
                            }
                            _log.RSync?.Sync(SyncSteps.RequestLockDoneSendDone, "MonitoringEntries", monitoringGroup.MonitoringEntries.GetHashCode(), monitoringEntriesLockCnt);
                        }
                    }
                    _log.RSync?.Sync(SyncSteps.RequestLockDoneSendDone, "GroupLock", monitoringGroup.GroupLock.GetHashCode(), groupLockCnt);
                }
            }
            _log.RSync?.Sync(SyncSteps.RequestLockDoneSendDone, nameof(MonitoringGroups), MonitoringGroups.GetHashCode(), monitoringGroupsLockCnt);
        }

        /// <summary>
        /// Returns 0 without serializing unless _log.OnReleased is set; otherwise the object is
        /// written to a MemoryStream with BinaryFormatter, and the stream length in bytes is
        /// returned. The object must be serializable by that formatter, or Serialize throws.
        /// </summary>
        private long GetObjectSize(object obj)
        {
            long val = 0;
            if (_log.OnReleased)
            {
                using (Stream serializationStream = new MemoryStream())
                {
                    new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(serializationStream, obj);
                    val = serializationStream.Length;
                }
            }

            return val;
        }
    }
}
