/*
 * Handles the read-result buffer and the write path of the server worker for a client.
 * ReadParametersOverrunData hands out the read results buffered in _readResultsPerClient, either
 * all at once or through GetSegmentReadResults when the encoded message exceeds the caller's
 * limit. WriteParameter resolves one parameter to its driver and forwards the write, while
 * WriteParameters groups many values by driver, writes them and condenses the outcomes in
 * CheckWriteResults through a shared error counter. GetParameterData walks connection, channel and
 * driver for a parameter, and SortReadRequestsPerDriver uses it to group reads per driver.
 * Exceptions in the public methods are turned into error results carrying the exception's HResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Soltano.Logger;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;
using Soltano.Service.Worker.Contracts;
using Soltano.Driver.Contracts;


namespace Soltano.Service.Worker
{
    public partial class SoltanoServerWorker: ISoltanoServerWorker
    {
        /// <summary>
        /// Returns the results buffered for the client; the default limit of int.MaxValue means a
        /// segment is only cut when the computed message size exceeds that value.
        /// </summary>
        public ReadParametersResult ReadParametersOverrunData(ReadParametersOverrunDataRequest request, int bindingBufferFillLimit = int.MaxValue)
        {
            ReadParametersResult readParametersResult;

            try
            {
                var handleClient = request.HandleClient;
                // The client is checked and its lifetime event set before the buffer lock is
                // taken.
                if (GetClientAndSetLifetimeEvent(handleClient).Failed) 
                {
                    _log.Abort("invalid client", handleClient, 0xDDE10001);
                    return new ReadParametersResult(new Error(0xDDE10001, 0x1000));
                }

                // The counter tags the Wait, Enter and Exit log entries, so the three entries of
                // one lock acquisition can be matched in the log.
                var lockCnt = ++_readResultsPerClientLockCnt;
                _log.Sync(SyncSteps.Wait, "_readResultsPerClient", _readResultsPerClient.GetHashCode(), lockCnt);
                lock (_readResultsPerClient)
                {
                    _log.Sync(SyncSteps.Enter, "_readResultsPerClient", _readResultsPerClient.GetHashCode(), lockCnt);
                    _log.Std("enter", handleClient, _readResultsPerClient[handleClient].Count);
                    // Each early return inside the lock writes its own Exit entry, because the
                    // Exit entry after the lock block is skipped on these paths.
                    if (!_readResultsPerClient.ContainsKey(handleClient))
                    {
                        _log.Abort("invalid client", handleClient, 0xDDE10001);
                        _log.Sync(SyncSteps.Exit, "_readResultsPerClient", _readResultsPerClient.GetHashCode(), lockCnt);
                        return new ReadParametersResult(new Error(0xDDE10001, 0x1000));
                    }
                    // An empty buffer is reported as error 0xDDE10011, not as a successful result
                    // with no entries.
                    if (_readResultsPerClient[handleClient].Count == 0) 
                    {
                        _log.Abort("no data", handleClient, 0xDDE10011);
                        _log.Sync(SyncSteps.Exit, "_readResultsPerClient", _readResultsPerClient.GetHashCode(), lockCnt);
                        return new ReadParametersResult(new Error(0xDDE10011, 0x1000));
                    }
                    // The result references the client's buffered list itself; when no segmenting
                    // is needed, the dictionary entry is then swapped for a fresh empty list, so
                    // the returned list is left intact while new results go to the new one.
                    readParametersResult = new ReadParametersResult { ReadResults = _readResultsPerClient[handleClient], DataOverrun = false };
                    // The size is measured on the whole buffered result, so the check is against
                    // what would be sent if nothing were split.
                    long messageSize = _serviceInterface.GetMessageSize(readParametersResult);
                    if (messageSize > bindingBufferFillLimit)
                    {
                        _log.Std("segment", handleClient, _readResultsPerClient[handleClient].Count, messageSize, bindingBufferFillLimit);
                        // The segmenting helper receives the client, the current buffer count and
                        // the limit, and its result replaces the full one; in this branch the
                        // buffer entry is not reset here.
                        readParametersResult = GetSegmentReadResults(handleClient, _readResultsPerClient[handleClient].Count, bindingBufferFillLimit);
                    }
                    else
                        _readResultsPerClient[handleClient] = new List<ReadParameterResult>(); // the last part: the next call has no data
                }
                _log.Sync(SyncSteps.Exit, "_readResultsPerClient", _readResultsPerClient.GetHashCode(), lockCnt);

                // The value from SetOverallReadResult is only logged; the method returns
                // readParametersResult in either case.
                var res = SetOverallReadResult(readParametersResult);
                _log.Std("leave", handleClient, readParametersResult.ReadResults.Count(), res, readParametersResult.Error.ErrorCode);
                return readParametersResult;
            }
            catch (Exception excep)
            {
                _log.Catch("ABORT", excep.ToString(), excep.HResult);
                // Exception results carry 1 as the second Error argument, where the validation
                // failures above use 0x1000.
                return new ReadParametersResult(new Error((uint)excep.HResult, 1)); 
            }
        } // ReadParametersOverrunData()
        

        /// <summary>
        /// Checks run in a fixed order: parameter null, value null, client validity, then resolving
        /// driver data; the driver is only called once all of them pass.
        /// </summary>
        public WriteParameterResult WriteParameter(WriteParameterRequest request)
        {
            try
            {
                if (request.Parameter == null) 
                {
                    _log.Abort("invalid parameter", request.HandleClient, 0xDDE10003);
                    // Only this failure returns a result with a null parameter, because there is
                    // no parameter to echo back; the later failures carry request.Parameter.
                    return new WriteParameterResult(null, new Error(0xDDE10003, 0x1000));
                }
                // Builds "connectionId/parameterId" for logs; if the connection is not found the
                // null-conditional yields an empty part, e.g. "/7" instead of "C1/7".
                var paramId = $"{GetConnection(request.Parameter.HandleConnection)?.Id}/{request.Parameter.Id}";
                if (request.Value==null) 
                {
                    _log.Abort("invalid value", request.HandleClient, paramId, 0xDDE10008);
                    return new WriteParameterResult(request.Parameter, new Error(0xDDE10008, 0x1000));
                }

                _log.Std("enter", request.HandleClient, paramId, request.Value);
                if (GetClientAndSetLifetimeEvent(request.HandleClient).Failed) 
                {
                    _log.Abort("invalid client", request.HandleClient, 0xDDE10001);
                    return new WriteParameterResult(request.Parameter, new Error(0xDDE10001, 0x1000));
                }

                var writeData = GetWriteParameterData(request.HandleClient, request.Parameter, request.Value);
                if (writeData.Failed) 
                {
                    _log.Abort("invalid command", request.HandleClient, paramId, writeData.Error.ErrorCode);
                    return new WriteParameterResult(request.Parameter, writeData.Error);
                }

                _log.Neop(writeData.Driver.Name);

                // The monitoring callback fires before the driver write, so it also runs for
                // writes that then fail.
                TriggerMonitoringCallbackOnWrite(request.Parameter);
                var writeResult = writeData.Driver.WriteParameter(writeData);

                // The outcome is only logged when OnReleased is set; writeResult is returned
                // unchanged either way.
                if (_log.OnReleased)
                {
                    if (writeResult.Success)
                    {
                        _log.Std("leave", request.HandleClient, writeData.Driver.Name, paramId, writeResult.Error.ErrorCode, GetObjectSize(writeResult));
                    }
                    else 
                    {
                        _log.Abort(request.HandleClient, writeData.Driver.Name, paramId, writeResult.Error.ErrorCode);
                    }
                }

                return writeResult;
            }
            catch (Exception excep)
            {
                _log.Catch("ABORT", excep.ToString(), excep.HResult);
                // This result is built without the parameter, unlike the validation failures.
                return new WriteParameterResult(new Error((uint)excep.HResult, 1)); 
            }
        } // WriteParamater() */

        public WriteParametersResult WriteParameters(WriteParametersRequest request)
        {
            try
            {
                var handleClient = request.HandleClient;
                if (GetClientAndSetLifetimeEvent(handleClient).Failed) 
                {
                    _log.Abort("invalid client", handleClient, 0xDDE10001);
                    return new WriteParametersResult(new Error(0xDDE10001, 0x1000));
                }

                // A null list and an empty list both end with error 0xDDE10007; only a non-empty
                // list is logged with its count.
                if (request.ParameterValues != null)
                {
                    _log.Std("enter", handleClient, request.ParameterValues.Count);
                    if (request.ParameterValues.Count == 0) 
                    {
                        _log.Abort("empty parameter list", handleClient, 0, 0xDDE10007);
                        return new WriteParametersResult(new Error(0xDDE10007, 0x1000));
                    }
                }
                else
                {
                    _log.Abort("parameter list is null", handleClient, 0xDDE10007);
                    return new WriteParametersResult(new Error(0xDDE10007, 0x1000));
                }

                var writeResults = new List<WriteParameterResult>();
                // errCnt is passed by ref through the grouping, writing and checking steps, so
                // failures noted in an earlier step count toward the summary.
                var errCnt = 0; 
                // sort write requests by driver
                var writeParameterRequestsByDriver = SortWriteRequestsByDriver(handleClient, request.ParameterValues, writeResults, ref errCnt);
                WriteToDrivers(writeParameterRequestsByDriver, writeResults, handleClient, ref errCnt);

                var writeParametersResult = CheckWriteResults(writeResults, handleClient, request.ParameterValues.Count, ref errCnt, out var summerizedErr);

                _log.Std("leave", handleClient, request.ParameterValues.Count, errCnt, summerizedErr, GetObjectSize(writeParametersResult));
                return writeParametersResult;
            }
            catch (Exception excep)
            {
                _log.Catch("ABORT", excep.ToString(), excep.HResult);
                return new WriteParametersResult(new Error((uint)excep.HResult, 1));
            }
        } // WriteParameters() */

        /// <summary>
        /// Condenses the per-parameter results into one code; errCnt is read, not recounted from
        /// the results.
        /// </summary>
        private WriteParametersResult CheckWriteResults(IReadOnlyList<WriteParameterResult> writeResults, uint handleClient, int parameterCount, ref int errCnt, out uint summerizedErr)
        {
            if (writeResults.Count == 0)
            {
                // An empty result list is reported as 0xDDE00002 with the parameter count for
                // diagnosis.
                _log.Abort("empty response", parameterCount, 0xDDE00002);
                summerizedErr = 0xDDE00002;
                return new WriteParametersResult(new Error(summerizedErr, 0x1000));
            }

            // Get Summerized Result Code for the SCV call and errCnt
            var allResultsEqual = true;
            // First() cannot throw here because the empty case returned above.
            var firstError = writeResults.First().Error.ErrorCode;
            foreach (var wRes in writeResults)
            {
                if (wRes.Error.ErrorCode != firstError) 
                {
                    allResultsEqual = false; // not every write has the same result
                }
                _log.Neop("res", handleClient, wRes.Parameter.Id, wRes.Error.ErrorCode, wRes.Success);
            }
            // Example: codes A, A, A give A; differing codes with errCnt 3 of 3 give 0xDDE0000F,
            // and with errCnt 1 of 3 give 0xDDE0000E.
            summerizedErr = allResultsEqual ? firstError : (errCnt == writeResults.Count) ? 0xDDE0000F : 0xDDE0000E;

            // Result only needed for the binding, but filled for consistency
            var writeParametersResult = new WriteParametersResult(writeResults, new Error(summerizedErr, 0x1000));
            // Success stays true unless errCnt equals the number of results, so one successful
            // write among many failures counts as success.
            writeParametersResult.SetSuccess(errCnt != writeResults.Count);
            _log.Neop("leave", handleClient, writeResults.Count, errCnt, writeParametersResult.Error.ErrorCode, writeParametersResult.Success);
            return writeParametersResult;
        }

        /// <summary>
        /// Resolves parameter to connection, channel and driver in that order; the first failing
        /// step decides the returned error.
        /// </summary>
        private ParameterData GetParameterData(uint handleClient, Parameter parameter)
        {
            if (parameter == null) 
            {
                _log.Abort("invalid parameter", 0xDDE10003);
                return new ParameterData(new Error(0xDDE10003, 0x1000));
            }
            _log.Dbg("parameter", parameter.Id, parameter.HandleConnection);

            // get connection
            var connRes = GetConnection(handleClient, parameter.HandleConnection);
            // The connection's own error result is wrapped, so its error code reaches the caller
            // unchanged.
            if (connRes.Failed) 
            {
                _log.Abort("invalid connection", parameter.Id, parameter.HandleConnection, connRes.Error.ErrorCode);
                return new ParameterData(connRes);
            }

            // get channel
            var chanRes = GetChannel(handleClient, connRes.Connection.HandleChannel);
            if (chanRes.Failed) 
            {
                _log.Abort("invalid channel", parameter.Id, connRes.Connection.HandleChannel, chanRes.Error.ErrorCode);
                return new ParameterData(chanRes);
            }

            // get driver
            var driver = chanRes.Channel.Driver;
            if (driver == null) 
            {
                _log.Abort("invalid driver", parameter.Id, 0xDDE10006);
                return new ParameterData(new Error(0xDDE10006, 0x1000));
            }

            // A driver that exists but is not open is rejected with 0xDDE10009 before any request
            // is built.
            if (!driver.IsOpen) 
            {
                _log.Abort("driver not open", parameter.Id, driver.Name, 0xDDE10009);
                return new ParameterData(new Error(0xDDE10009, 0x1000));
            }

            _log.Neop("leave", connRes.Connection.Id, driver.Name, parameter.Id);
            // The result bundles the driver, the connection Id, the connection handle and the
            // parameter for the per-driver request lists.
            return new ParameterData(driver, connRes.Connection.Id, parameter.HandleConnection, parameter);
        }

        /// <summary>
        /// Groups readable parameters by driver instance, keeping the input order inside each
        /// driver's list.
        /// </summary>
        private Dictionary<Driver, List<ParameterData>> SortReadRequestsPerDriver(uint handleClient, IEnumerable<Parameter> parametersToReadList)
        {
            var requestspPerDriver = new Dictionary<Driver, List<ParameterData>>();
            foreach (var parameter in parametersToReadList)
            {
                var readData = GetParameterData(handleClient, parameter);
                if (readData.Success)
                {
                    // The list for a driver is created on its first parameter; later parameters of
                    // the same driver append to it.
                    if (!requestspPerDriver.TryGetValue(readData.Driver, out List<ParameterData> parameterDataList))
                    {
                        _log.Dbg("new parameter/driver list", readData.Driver.Name);
                        parameterDataList = new List<ParameterData>();
                        requestspPerDriver.Add(readData.Driver, parameterDataList);
                    }
                    _log.Dbg("add to parameter/driver list", readData.Driver.Name, readData.Parameter.Id);
                    parameterDataList.Add(readData);
                }
                else
                {
                    // Unresolvable parameters get an error result appended directly to the
                    // client's read buffer, so the client must already have an entry in
                    // _readResultsPerClient.
                    _log.Error("invalid connection", handleClient, parameter.Id, readData.Error.ErrorCode);

                    // add it normally and let the driver propagate the error through its drive parameter object
                    _readResultsPerClient[handleClient].Add(new ReadParameterResult(parameter, readData.Error));
                }
            }
            return requestspPerDriver;
        }

    }
}
