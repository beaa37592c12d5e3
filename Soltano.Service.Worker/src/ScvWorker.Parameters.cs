/*
 * Serves parameter reads for a connected client. A single read checks the client, looks up the
 * parameter's data and hands it to its driver, returning the driver's result. A multi-parameter
 * read resets the client's entry in _readResultsPerClient and groups the parameters per driver
 * under a lock on that dictionary. It then runs the drivers outside the lock and builds the reply
 * under the lock again, segmenting it when its serialized size exceeds the binding limit. Any
 * exception in either method becomes an error result carrying the HResult instead of propagating.
 */
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;
using Soltano.Service.Worker.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Soltano.Service.Worker
{
    /// <summary>
    /// the service worker handles the incomming service requests
    /// </summary>  
    public partial class SoltanoServerWorker : Soltano.Service.Worker.Contracts.ISoltanoServerWorker
    {
        /// <summary>
        /// read a parameter from the connected device
        /// </summary>
        /// <param name="request">holds parameter information</param>
        /// <returns>result and readout value</returns>
        public ReadParameterResult ReadParameter(ReadParameterRequest request)
        {
            // Every path returns a result object; exceptions are turned into an error result by
            // the catch below.
            try
            {
                if (GetClientAndSetLifetimeEvent(request.HandleClient).Failed)
                {
                    _log.Abort("invalid client", request.HandleClient, 0xDDE10001);

                    return new ReadParameterResult(request.Parameter, new Error(0xDDE10001, 0x1000));
                }

                // The parameter is checked only after the client, so an unknown client is reported
                // even when the parameter is also missing.
                if (request.Parameter == null)
                {
                    _log.Abort("invalid parameter", request.HandleClient, 0xDDE10003);

                    return new ReadParameterResult(null, new Error(0xDDE10003, 0x1000));
                }

                _log.Neop("enter", request.HandleClient, request.Parameter.HandleConnection, request.Parameter.Id);

                //get the parameter
                ParameterData parameterData = GetParameterData(request.HandleClient, request.Parameter);

                // When the lookup fails, the driver is never called and the lookup result supplies
                // the error.
                if (parameterData.Failed)
                {
                    _log.Abort("invalid command", request.HandleClient, request.Parameter.Id, parameterData.Error.ErrorCode);
                    return new ReadParameterResult(request.Parameter, parameterData);
                }
                var driverRes = parameterData.Driver.ReadParameter(parameterData);

                // The extra logging, including the GetObjectSize call, runs only when this log
                // level is enabled.
                if (_log.OnReleased)
                {
                    if (driverRes.Success)
                        _log.On("leave", request.HandleClient, parameterData.Driver.Name, parameterData.ConnectionId + "/" + request.Parameter.Id, driverRes.Value, driverRes.Error.ErrorCode, GetObjectSize(driverRes));
                    else
                        _log.Abort(request.HandleClient, parameterData.Driver.Name, parameterData.ConnectionId + "/" + request.Parameter.Id, driverRes.Error.ErrorCode, driverRes.Error.ErrorClass);
                }

                return driverRes;
            }
            catch (Exception exc)
            {
                _log.Catch("ABORT", exc.ToString(), exc.HResult);
                // A negative HResult is cast to uint, so its bit pattern is kept as the error
                // code.
                return new ReadParameterResult(new Error((uint)exc.HResult, 1));
            }
        }
        /// <summary>
        /// handles a segmented readout with all parameters attached and at least one parameter
        /// </summary>
        /// <param name="request">handle client, list of at least one parameter of at least one driver</param>
        /// <param name="bindingBufferFillLimit">the maximum message size (determined by the binding)</param> 
        public ReadParametersResult ReadParameters(ReadParametersRequest request, int bindingBufferFillLimit = int.MaxValue)
        {
            try
            {
                uint handleClient = request.HandleClient;
                if (GetClientAndSetLifetimeEvent(handleClient).Failed)
                {
                    _log.Abort("invalid client", handleClient, 0xDDE10001);
                    return new ReadParametersResult(new Error(0xDDE10001, 0x1000));
                }

                // Count() treats a null list as 0 here; the null case itself is rejected below.
                _log.Std("enter", handleClient, request.Parameters?.Count() ?? 0);
                List<Parameter> parameters;
                if (request.Parameters != null)
                {
                    // Materialized once, so later steps don't enumerate the request's sequence
                    // again.
                    parameters = request.Parameters.ToList();
                    _log.Std("enter", handleClient, parameters.Count);

                    // Empty and null lists are both rejected with the same error code.
                    if (parameters.Count == 0)
                    {
                        _log.Abort("empty parameter list", handleClient, null, 0xDDE10007);
                        return new ReadParametersResult(new Error(0xDDE10007, 0x1000));
                    }
                }
                else
                {
                    _log.Abort("parameter list is null", handleClient, null, 0xDDE10007);
                    return new ReadParametersResult(new Error(0xDDE10007, 0x1000));
                }

                // sort parameter list per driver
                byte syncCnt = ++_readResultsPerClientLockCnt;
                Dictionary<Driver, List<ParameterData>> readRequestsPerDriver;
                // Intent, achieve and release are logged with the same counter so they can be
                // matched; the byte counter wraps after 255.
                _log.Sync(SyncSteps.MLockIntent, nameof(_readResultsPerClient), _readResultsPerClient.GetHashCode(), syncCnt);
                lock (_readResultsPerClient)
                {
                    _log.Sync(SyncSteps.MLockAchieve, nameof(_readResultsPerClient), _readResultsPerClient.GetHashCode(), syncCnt);
                    // Clearing the existing list keeps results from an earlier call out of this
                    // reply; a new client gets an empty list.
                    if (_readResultsPerClient.ContainsKey(handleClient))
                        _readResultsPerClient[handleClient].Clear();
                    else
                        _readResultsPerClient.TryAdd(handleClient, new List<ReadParameterResult>());

                    // The per-driver grouping is built while the lock is still held.
                    readRequestsPerDriver = SortReadRequestsPerDriver(handleClient, parameters);
                }
                _log.Sync(SyncSteps.MLockRelease, nameof(_readResultsPerClient), _readResultsPerClient.GetHashCode(), syncCnt);

                // drivers process 
                ReadFromDrivers(readRequestsPerDriver, handleClient);

                ReadParametersResult readParametersResult;
                // The lock is taken again after ReadFromDrivers, and the reply is built from
                // whatever the client's list holds at that point.
                _log.Sync(SyncSteps.MLockIntent, nameof(_readResultsPerClient), _readResultsPerClient.GetHashCode(), syncCnt);
                lock (_readResultsPerClient)
                {
                    _log.Sync(SyncSteps.MLockAchieve, nameof(_readResultsPerClient), _readResultsPerClient.GetHashCode(), syncCnt);
                    // The reply takes the client's list, so the size check and segmentation run
                    // under the same lock that guards that list.
                    readParametersResult = new ReadParametersResult
                    {
                        ReadResults = _readResultsPerClient[handleClient],
                        DataOverrun = false,
                    };
                    // With the default limit of int.MaxValue, segmentation happens only when a
                    // caller passes a smaller binding limit; a size equal to the limit still
                    // counts as fitting.
                    long messageSize = _serviceInterface.GetMessageSize(readParametersResult);
                    if (messageSize > bindingBufferFillLimit)
                    {
                        _log.Std("segment", handleClient, _readResultsPerClient[handleClient].Count, messageSize, bindingBufferFillLimit);
                        // GetSegmentReadResults receives the full result count and the limit; this
                        // branch does not replace the client's list.
                        readParametersResult = GetSegmentReadResults(handleClient, _readResultsPerClient[handleClient].Count, bindingBufferFillLimit);
                    }
                    else
                        _readResultsPerClient[handleClient] = new List<ReadParameterResult>(); // all handed out: nothing left for the overrun data
                }
                _log.Sync(SyncSteps.MLockRelease, nameof(_readResultsPerClient), _readResultsPerClient.GetHashCode(), syncCnt);

                // The overall result is computed outside the lock, from the reply alone.
                int overallSuccess = SetOverallReadResult(readParametersResult);

                if (_log.DbgReleased)
                {
                    foreach (var readResult in readParametersResult.ReadResults)
                    {
                        _log.Dbg(readResult.Parameter.Id, readResult.Success, readResult.Value, readResult.Error.ErrorCode);
                    }
                }

                _log.Std("leave", handleClient, readParametersResult.ReadResults.Count(), overallSuccess, readParametersResult.Error.ErrorCode);

                return readParametersResult;
            }
            catch (Exception exc)
            {
                _log.Catch("ABORT", exc.ToString(), exc.HResult);
                // Same conversion as in ReadParameter: the exception's HResult becomes the error
                // code.
                return new ReadParametersResult(new Error((uint)exc.HResult, 1));
            }
        }
    }
}
