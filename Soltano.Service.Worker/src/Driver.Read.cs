/*
 * Reads device parameters through the driver, either one at a time or as a batch, and turns driver
 * results into service results. Each public read builds a DrvParameter from the connection id, the
 * handle and the parameter's index, subindex and data type. It pauses monitoring around the driver
 * call. If the driver is closed, it returns a not-open error without calling the driver. Batch
 * results go through HandleReadResults, which matches each driver result back to its requested
 * Parameter and counts failures. The two private overloads wrap read results in write-result types
 * so that the write path's error logging serves both.
 */
using System;
using System.Collections.Generic;

using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;

namespace Soltano.Service.Worker
{
    using static DrvLogMasks;   
    using static DrvError;

    public partial class Driver
    {
        /// <summary>
        /// Single read; the returned result carries the requested Parameter, also in the not-open
        /// case.
        /// </summary>
        public ReadParameterResult ReadParameter(ParameterData data)
        {
            _log.RNeop?.Neop("enter", Name, data.ConnectionId, data.Parameter.Id);
            var driverParameter = new DrvParameter(data.ConnectionId, data.HandleConnection, data.Parameter.Index, data.Parameter.SubIndex, data.Parameter.DataType);

            DrvReadParameterResult driverResult;
            // Monitoring is suspended only around the driver call; result mapping and logging
            // happen after resume.
            SuspendUpdate();
            try
            {
                if (IsOpen == false)
                {
                    _log.ROn?.Abort("driver not open", Name, data.ConnectionId, data.Parameter.Id, E_SOLTANO_NOT_OPEN);
                    return new(data.Parameter, new (E_SOLTANO_NOT_OPEN, (uint)FormatDescription.Decimal));
                }
                driverResult = DriverInterface.ReadParameter(driverParameter);
            }
            finally
            {
                ResumeUpdate();
            }


            // This branch only chooses the log line; a failed read is still mapped and returned
            // with its error code rather than thrown.
            if (driverResult.Success)
            {
                _log.RNeop?.Neop("leave", Name, data.ConnectionId, data.Parameter.Id, driverResult.Value, driverResult.ErrorCode);
            }
            else
            {
                _log.ROn?.Abort(Name, data.ConnectionId + "/" + data.Parameter.Id, driverResult.ErrorCode);
            }

            return ReadParameterResult.FromDriverResult(data.Parameter, driverResult);
        }

        /// <summary>
        /// Batch read; the dictionary maps each driver parameter back to its service parameter to
        /// match results.
        /// </summary>
        public ReadParametersResult ReadParameters(ICollection<ParameterData> dataList)
        {
            // The monitoring thread also calls this each cycle; its own SuspendUpdate and
            // ResumeUpdate balance out before the loop checks the count again at the top of its
            // next pass.
            _log.RNeop?.Neop("enter", Name, dataList.Count);
            var driverParameters = new Dictionary<DrvParameter, Parameter>();

            foreach (var data in dataList)
            {
                _log.RNeop?.Neop("parameter", data.ConnectionId, data.Parameter.Id);
                var driverParameter = new DrvParameter(data.ConnectionId, data.HandleConnection, data.Parameter.Index, data.Parameter.SubIndex, data.Parameter.DataType);
                // Dictionary.Add throws on a duplicate key, so the same parameter twice in one
                // batch fails before anything is read.
                driverParameters.Add(driverParameter, data.Parameter);
            }

            DrvReadParametersResult driverResults;
            SuspendUpdate();
            try
            {
                if (IsOpen == false)
                {
                    _log.ROn?.Abort("driver not open", Name, dataList.Count, E_SOLTANO_NOT_OPEN);
                    return new (new Error(E_SOLTANO_NOT_OPEN, (uint)FormatDescription.Decimal));
                }
                // Only the keys go to the driver; the values stay here so results can be mapped
                // back, which relies on each returned DrvParameter matching a sent one as a
                // dictionary key.
                driverResults = DriverInterface.ReadParameters(driverParameters.Keys);
            }
            finally
            {
                ResumeUpdate();
            }

            var errCnt = 0;
            // Dumped before any matching, so results the driver added without a request show up
            // here too.
            if (_log.NeopReleased)
            {
                foreach (var dr in driverResults.ReadResults)
                {
                    _log.Neop(dr.Parameter.Id, dr.Value, dr.ErrorCode, dr.Success); ;
                }
            }
            // errCnt counts failed entries, including offline ones; results without a matching
            // request are only logged.
            var logRes = HandleReadResults(driverResults, driverParameters, ref errCnt);
            _log.RNeop?.Neop("leave", Name, dataList.Count, errCnt, logRes.Success, logRes.Error.ErrorCode);

            return logRes;
        }

        /// <summary>
        /// Results the driver returns for parameters not in the request, or mapped to null, are
        /// logged and left out of the returned list.
        /// </summary>
        private ReadParametersResult HandleReadResults(DrvReadParametersResult driverResults, IReadOnlyDictionary<DrvParameter, Parameter> driverParameters, ref int errCnt)
        {
            var serverResults = new List<ReadParameterResult>();
            var offline = new Dictionary<string, int>();

            foreach (var driverResult in driverResults.ReadResults)
            {
                // Unknown results do not raise errCnt. For example, three results where two match
                // successful requests and one is unknown give a list of two, and the batch is
                // still marked successful.
                if (driverParameters.ContainsKey(driverResult.Parameter) == false)
                {
                    HandleNotFoundError(driverResult);
                    continue;
                }

                var p = driverParameters[driverResult.Parameter];
                if (p == null)
                {
                    HandleNotFoundError(driverResult);
                    continue;
                }

                var serverResult = ReadParameterResult.FromDriverResult(p, driverResult);
                if (serverResult.Success)
                {
                    _log.RNeop?.Neop("success", Name, serverResult.Parameter.HandleConnection, serverResult.Parameter.Id, serverResult.Value, serverResult.Error.ErrorCode);
                }
                else
                {
                    // Failed entries are still added to the list below, so the caller sees each
                    // failure with its own error.
                    HandleSingleParameterError(serverResult, ref offline, ref errCnt);
                }

                serverResults.Add(serverResult);

            }

            // The overall result starts from the driver's batch error and is set to success only
            // when no entry failed.
            var res = new ReadParametersResult(serverResults, new Error(driverResults));
            // res is passed as a ServerResult and changed in place; SetSuccess only runs when
            // errCnt is zero.
            HandleOfflineErrorsAndOverallResult(offline, errCnt, res);
            _log.RNeop?.Neop("leave", Name, driverParameters.Count, errCnt, res.Success, res.Error.ErrorCode);
            return res;
        }

        /// <summary>
        /// Wraps the read result so the write path's not-found logging, which looks up the
        /// connection id by handle, serves reads as well.
        /// </summary>
        private void HandleNotFoundError(DrvReadParameterResult driverResult) => HandleNotFoundError(new DrvWriteParameterResult(driverResult.Parameter, driverResult));

        private void HandleSingleParameterError(ReadParameterResult serverResult, ref Dictionary<string, int> offline, ref int errCnt)
            => HandleSingleParameterError(new WriteParameterResult(serverResult.Parameter, serverResult.Error), ref offline, ref errCnt);
    }
}
