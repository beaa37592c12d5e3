/*
 * Sends parameter writes to the driver, one at a time or as a batch, and maps the driver results
 * back to the service parameters. Both paths build a DrvParameter from the connection id, handle,
 * index, subindex and data type. Both keep monitoring suspended only for the driver call. For a
 * batch, a dictionary keyed by DrvParameter finds the service parameter for each driver result.
 * Failed results are counted, and offline failures are grouped per connection id so that each
 * connection is logged once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;


namespace Soltano.Service.Worker
{
    using static DrvLogMasks;
    using static DrvError;

    public partial class Driver
    {
        public WriteParameterResult WriteParameter(WriteParameterData data)
        {
            _log.RStd?.Std("enter", Name, data.ConnectionId + "/" + data.Parameter.Id, data.Value);
            // The driver parameter is built before the open check, so that check only guards the
            // driver call.
            var driverParameter = new DrvParameter(data.ConnectionId, data.HandleConnection, data.Parameter.Index, data.Parameter.SubIndex, data.Parameter.DataType);

            SuspendUpdate();
            DrvWriteParameterResult driverResult;
            try
            {
                if (IsOpen == false)
                {
                    _log.ROn?.Abort("driver not open", Name, data.ConnectionId, data.Parameter.Id, E_SOLTANO_NOT_OPEN);
                    // Returning here still runs the finally, so the suspension count is released.
                    return new(data.Parameter, new (E_SOLTANO_NOT_OPEN, (uint)FormatDescription.Decimal));
                }

                driverResult = DriverInterface.WriteParameter(new DrvWriteParameterRequest(driverParameter, data.Value));
            }
            finally
            {
                ResumeUpdate();
            }

            if (driverResult.Success)
            {
                _log.RNeop?.Neop("leave", Name, data.ConnectionId, data.Parameter.Id, data.Value, driverResult.ErrorCode);
            }
            else
            {
                _log.ROn?.Abort(Name, data.ConnectionId, data.Parameter.Id, data.Value, driverResult.ErrorCode);
            }

            return WriteParameterResult.FromDriverResult(data.Parameter, driverResult);
        }

        public WriteParametersResult WriteParameters(ICollection<WriteParameterData> dataList)
        {
            _log.RNeop?.Neop("enter", Name, dataList.Count);
            var driverParameters = new Dictionary<DrvParameter, Parameter>();
            var writeRequests = new List<DrvWriteParameterRequest>();

            foreach (var data in dataList)
            {
                _log.RNeop?.Neop(data.ConnectionId + "/" + data.Parameter.Id, data.Value);
                var driverParameter = new DrvParameter(data.ConnectionId, data.HandleConnection, data.Parameter.Index, data.Parameter.SubIndex, data.Parameter.DataType);
                // If two entries produce keys that compare equal, Add throws ArgumentException
                // before any write is sent or monitoring is suspended.
                driverParameters.Add(driverParameter, data.Parameter);
                var writeReq = new DrvWriteParameterRequest(driverParameter, data.Value);
                writeRequests.Add(writeReq);
            }

            DrvWriteParametersResult driverResults;
            // Requests are built before suspending, so monitoring pauses only for the open check
            // and the driver call.
            SuspendUpdate();
            try
            {
                if (IsOpen == false)
                {
                    _log.ROn?.Abort("driver not open", Name, dataList.Count, E_SOLTANO_NOT_OPEN);
                    return new (new Error(E_SOLTANO_NOT_OPEN, (uint)FormatDescription.Decimal));
                }

                driverResults = DriverInterface.WriteParameters(writeRequests);
            }
            finally
            {
                ResumeUpdate();
            }

            var errCnt = 0;
            // Only failed results that were matched to a parameter raise errCnt. A result whose
            // parameter cannot be found is logged and left out of both the count and the returned
            // list.
            var logRes = HandleWriteResults(driverResults, driverParameters, ref errCnt);

            _log.RNeop?.Neop("leave", Name, dataList.Count, logRes.Error.ErrorCode);
            return logRes;
        }

        /// <summary>
        /// The overall Error starts from driverResults as a whole. It is turned into success only
        /// when no matched result failed.
        /// </summary>
        private WriteParametersResult HandleWriteResults(DrvWriteParametersResult driverResults, IReadOnlyDictionary<DrvParameter, Parameter> driverParameters, ref int errCnt)
        {
            var parameterResults = new List<WriteParameterResult>();
            var offline = new Dictionary<string, int>();

            foreach (var driverResult in driverResults.WriteResults)
            {
                // Driver results whose parameter was not in the request map are logged as not
                // found and skipped, so they never appear in parameterResults.
                if (driverParameters.ContainsKey(driverResult.Parameter) == false)
                {
                    HandleNotFoundError(driverResult);
                    continue;
                }
                var p = driverParameters[driverResult.Parameter];
                // A key can map to null if a request carried a null Parameter, so that case is
                // handled the same way as a missing key.
                if (p == null)
                {
                    HandleNotFoundError(driverResult);
                    continue;
                }

                var serverResult = WriteParameterResult.FromDriverResult(p, driverResult);
                if (serverResult.Success)
                {
                    _log.RNeop?.Neop("success", Name, serverResult.Parameter.HandleConnection, serverResult.Parameter.Id, serverResult.Error.ErrorCode);
                }
                else
                {
                    HandleSingleParameterError(serverResult, ref offline, ref errCnt);
                }

                parameterResults.Add(serverResult);
            }

            var res = new WriteParametersResult(parameterResults, new Error(driverResults));
            HandleOfflineErrorsAndOverallResult(offline, errCnt, res);
            _log.RNeop?.Neop("leave", Name, driverParameters.Count, errCnt, res.Success, res.Error.ErrorCode);
            return res;
        }

        /// <summary>
        /// Offline failures are not logged one by one. Each is counted under its connection's Id,
        /// so three offline writes on one connection give a single entry with the value 3. Both
        /// kinds of failure raise errCnt.
        /// </summary>
        private void HandleSingleParameterError(WriteParameterResult serverResult, ref Dictionary<string, int> offline, ref int errCnt)
        {
            if (serverResult.Error.ErrorCode != E_SOLTANO_CONNECTION_OFFLINE)
            {
                _log.ROn?.Error(Name, serverResult.Parameter.HandleConnection, serverResult.Parameter.Id, serverResult.Error.ErrorCode);
            }
            else
            {
                var connectionId = Server.GetConnection(serverResult.Parameter.HandleConnection).Id;
                if (offline.Keys.Contains(connectionId))
                {
                    offline[connectionId]++;
                }
                else
                {
                    offline.Add(connectionId, 1);
                }
            }

            errCnt++;
        }

        private void HandleOfflineErrorsAndOverallResult(Dictionary<string, int> offline, int errCnt, ServerResult res)
        {
            // Offline counts are logged only when the On level is released. There is one line per
            // connection id, with the number of affected writes.
            if (_log.OnReleased && offline.Count > 0)
            {
                foreach (string conn in offline.Keys)
                {
                    _log.ROn?.Error("offline", Name, conn, offline[conn], E_SOLTANO_CONNECTION_OFFLINE);
                }
            }

            // When errCnt is zero the result is marked successful. Otherwise the Error built from
            // driverResults is left as it is.
            if (errCnt == 0)
            {
                res.SetSuccess();
            }
        }

        private void HandleNotFoundError(DrvWriteParameterResult driverResult)
        {
            // GetConnection may return null here, in which case the log uses "unknown connection"
            // in place of an id.
            var c = Server.GetConnection(driverResult.Parameter.HandleConnection);
            _log.ROn?.Error("not found", Name, c != null ? c.Id : "unknown connection", driverResult.Parameter.Id, driverResult.ErrorCode);
        }

    }
}
