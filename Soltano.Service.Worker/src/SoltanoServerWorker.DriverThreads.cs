/*
 * Runs each driver's read or write on its own thread and then merges what every thread left in a
 * shared per-driver result dictionary into the requesting client's results. ReadFromDrivers and
 * WriteToDrivers start all threads first, then join each one with a timeout. A thread that
 * overruns is aborted, and a failed or timed-out driver gets one error result for each parameter
 * it was given. The thread methods pass data back only through the per-driver dictionaries, and
 * the callers clear those dictionaries at the end. GetSegmentReadResults and SetOverallReadResult
 * then split the client's pending read results into pieces that fit a message and summarize their
 * status.
 */
using Soltano.Driver.Contracts;
using Soltano.Logger;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;
using Soltano.Service.Worker.Contracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Soltano.Service.Worker
{
    public partial class SoltanoServerWorker : ISoltanoServerWorker
    {
        /// <summary>
        /// Every read is started before any thread is joined, so slow drivers overlap instead of
        /// running one after another.
        /// </summary>
        private void ReadFromDrivers(Dictionary<Driver, List<ParameterData>> parametersPerDriver, uint handleClient)
        {
            var threadsPerDriver = new Dictionary<Driver, ThreadWithTimeout>();
            foreach (Driver driver in parametersPerDriver.Keys)
            {
                _log.RNeop?.Neop("read from driver", handleClient, driver.Name, parametersPerDriver.Values.Count);
                // The lambda captures the foreach variable, and since C# 5 each iteration gets its
                // own copy, so each thread reads the list for its own driver.
                Thread thread = new Thread(() => ReadParametersPerDriverThread(handleClient, driver, parametersPerDriver[driver]));
                thread.Start();
                // The timeout log below passes 20000 as a separate literal, so both values must be
                // changed together.
                threadsPerDriver.Add(driver, new ThreadWithTimeout(thread, TimeSpan.FromMilliseconds(20000)));
            }
            foreach (Driver driver in parametersPerDriver.Keys)
            {
                // Error code 0 means no replacement error for this driver; only the failure and
                // timeout branches set another code, and the check after them relies on that.
                Soltano.Service.Contracts.Error error = new Soltano.Service.Contracts.Error(0, 4096);
                // A true result means the worker has finished and has already stored its entry in
                // the per-driver dictionary.
                if (threadsPerDriver[driver].Thread.Join(threadsPerDriver[driver].RemainingTimeout()))
                {
                    _log.RNeop?.Neop("evaluate read from driver", handleClient, driver.Name);
                    // The byte counter only tags the LockIn, LockOut and Unlock log lines of one
                    // lock use so they can be matched; it wraps from 255 to 0.
                    byte lockCnt = ++_readResultsPerDriverLockCnt;
                    _log.RSync?.Sync(SyncSteps.LockIn, nameof(_readResultsPerDriver), _readResultsPerDriver.GetHashCode(), lockCnt);
                    // The lock order here is per-driver results first, with per-client results
                    // nested inside; code that takes both locks must keep this order.
                    lock (_readResultsPerDriver)
                    {
                        _log.RSync?.Sync(SyncSteps.LockOut, nameof(_readResultsPerDriver), _readResultsPerDriver.GetHashCode(), lockCnt);
                        // On success the driver's own per-parameter results, each carrying its own
                        // status, are passed to the client unchanged.
                        if (_readResultsPerDriver[driver].Success)
                        {
                            _log.RNeop?.Neop("read succeeded", driver.Name, _readResultsPerDriver[driver].ReadResults.Count, _readResultsPerDriver[driver].ErrorCnt);
                            byte clientLockCnt = ++_readResultsPerClientLockCnt;
                            _log.RSync?.Sync(SyncSteps.LockIn, nameof(_readResultsPerClient), _readResultsPerClient.GetHashCode(), clientLockCnt);
                            lock (_readResultsPerClient)
                            {
                                _log.RSync?.Sync(SyncSteps.LockOut, nameof(_readResultsPerClient), _readResultsPerClient.GetHashCode(), clientLockCnt);
                                _readResultsPerClient[handleClient].AddRange(_readResultsPerDriver[driver].ReadResults);
                            }
                            _log.RSync?.Sync(SyncSteps.Unlock, nameof(_readResultsPerClient), _readResultsPerClient.GetHashCode(), clientLockCnt);
                        }
                        else
                        {
                            // A failed driver result carries a single summary error, which the
                            // block below copies to every parameter of that driver.
                            error = _readResultsPerDriver[driver].Error;
                            _log.ROn?.Error("summarized error, set error to all driver's parameters", handleClient, driver.Name, parametersPerDriver[driver].Count, error);
                        }
                    }
                    _log.RSync?.Sync(SyncSteps.Unlock, nameof(_readResultsPerDriver), _readResultsPerDriver.GetHashCode(), lockCnt);
                }
                else
                {
                    threadsPerDriver[driver].Thread.Abort();
                    error = new Soltano.Service.Contracts.Error(0xDDE1000C, 4096);
                    _log.ROn?.Error("read thread timeout, set error to all driver's parameters", handleClient, driver.Name, parametersPerDriver[driver].Count,
                        20000, error);
                }
                // Example: a driver given 3 parameters that timed out adds 3 entries, all with the
                // timeout error, so the client gets one result per requested parameter in every
                // case.
                if (error.ErrorCode != 0)
                {
                    byte lockCnt = ++_readResultsPerClientLockCnt;
                    _log.RSync?.Sync(SyncSteps.LockIn, nameof(_readResultsPerClient), _readResultsPerClient.GetHashCode(), lockCnt);
                    lock (_readResultsPerClient)
                    {
                        _log.RSync?.Sync(SyncSteps.LockOut, nameof(_readResultsPerClient), _readResultsPerClient.GetHashCode(), lockCnt);
                        foreach (ParameterData parameterData in parametersPerDriver[driver])
                        {
                            _readResultsPerClient[handleClient].Add(new ReadParameterResult(parameterData.Parameter, error));
                        }
                    }
                    _log.RSync?.Sync(SyncSteps.Unlock, nameof(_readResultsPerClient), _readResultsPerClient.GetHashCode(), lockCnt);
                }
            }
            byte lockCnt2 = ++_readResultsPerDriverLockCnt;
            _log.RSync?.Sync(SyncSteps.LockIn, nameof(_readResultsPerDriver), _readResultsPerDriver.GetHashCode(), lockCnt2);
            lock (_readResultsPerDriver)
            {
                _log.RSync?.Sync(SyncSteps.LockOut, nameof(_readResultsPerDriver), _readResultsPerDriver.GetHashCode(), lockCnt2);
                // Clearing is needed because the workers store with TryAdd, which leaves an
                // existing key untouched; without it, an entry from this call would shadow the
                // driver's result on the next call.
                _readResultsPerDriver.Clear();
            }
            _log.RSync?.Sync(SyncSteps.Unlock, nameof(_readResultsPerDriver), _readResultsPerDriver.GetHashCode(), lockCnt2);
        }

        /// <summary>
        /// The blocking driver call runs outside any lock, so one driver's threads do not hold up
        /// the others; only the store into the shared dictionary is locked.
        /// </summary>
        private void ReadParametersPerDriverThread(uint handleClient, Driver driver, ICollection<ParameterData> parametersToRead)
        {
            _log.RNeop?.Neop("start", handleClient, driver.Name, parametersToRead.Count);
            ReadParametersResult readResults = driver.ReadParameters(parametersToRead);
            byte lockCnt = ++_readResultsPerDriverLockCnt;
            _log.RSync?.Sync(SyncSteps.LockIn, nameof(_readResultsPerDriver), _readResultsPerDriver.GetHashCode(), lockCnt);
            lock (_readResultsPerDriver)
            {
                _log.RSync?.Sync(SyncSteps.LockOut, nameof(_readResultsPerDriver), _readResultsPerDriver.GetHashCode(), lockCnt);
                _readResultsPerDriver.TryAdd(driver, readResults); // TryAdd is atomar, so lock might be unnecessary here
            }
            _log.RSync?.Sync(SyncSteps.Unlock, nameof(_readResultsPerDriver), _readResultsPerDriver.GetHashCode(), lockCnt);
            _log.RNeop?.Neop("terminate", handleClient, driver.Name, readResults.ReadResults.Count, readResults.ErrorCnt, readResults.Error.ErrorCode);
        }

        /// <summary>
        /// Returns a prefix of the client's pending read results that fits the buffer limit, and
        /// removes exactly that prefix from the list. It takes half of unsegmentedCount and keeps
        /// halving by recursion until the measured size fits; only the call that fits removes
        /// entries. Example: with 100 pending and a fit at 25, it tries 50, then 25, and leaves 75.
        /// Integer division drops the odd entry, so 7 gives 3. The client list must hold at least
        /// that many entries, or GetRange throws.
        /// </summary>
        private Soltano.Service.Contracts.ReadParametersResult GetSegmentReadResults(uint handleClient, int unsegmentedCount, int bindingBufferFillLimit)
        {
            int n = unsegmentedCount / 2;
            List<ReadParameterResult> segmentResults = _readResultsPerClient[handleClient].GetRange(0, n);
            Soltano.Service.Contracts.ReadParametersResult contractResult = new Soltano.Service.Contracts.ReadParametersResult { ReadResults = segmentResults, DataOverrun = true };
            var contractSize = _serviceInterface.GetMessageSize(contractResult);
            if (contractSize > bindingBufferFillLimit)
            {
                _log.RStd?.Std("segment", handleClient, segmentResults.Count, contractSize, bindingBufferFillLimit);
                contractResult = GetSegmentReadResults(handleClient, n, bindingBufferFillLimit);
            }
            else
            {
                _readResultsPerClient[handleClient].RemoveRange(0, n);
                _log.RNeop?.Neop("removed", handleClient, 0, n, _readResultsPerClient[handleClient].Count);
            }
            return contractResult;
        }

        /// <summary>
        /// A failure is counted only when its code differs from the last recorded code, which
        /// starts as a default Error's code. So consecutive failures with the same code count once:
        /// the codes A, A, B, A count 3 if A differs from the default code.
        /// </summary>
        private static int SetOverallReadResult(Soltano.Service.Contracts.ReadParametersResult contractResult)
        {
            // Calculate overall read result, inform about errors
            int errCnt = 0;
            int successdCnt = 0;
            Soltano.Service.Contracts.Error error = new Soltano.Service.Contracts.Error();
            int diffErr = 0;
            foreach (ReadParameterResult reading in contractResult.ReadResults)
            {
                if (reading.Success)
                {
                    successdCnt++;
                }
                else if (reading.Error.ErrorCode != error.ErrorCode || contractResult.ReadResults.Count() == 1)
                {
                    error = reading.Error;
                    diffErr++;
                    errCnt++;
                }
            }
            // A single success makes the whole message successful with a default Error.
            if (successdCnt > 0)
            {
                contractResult.Error = new Soltano.Service.Contracts.Error();
                contractResult.Success = true;
            }
            else if (successdCnt == 0 && diffErr == 1)
            {
                contractResult.Error = error;
                contractResult.Success = false;
            }
            else
            {
                contractResult.Error = new Soltano.Service.Contracts.Error(0xDDE10FFF, 4096);
                contractResult.Success = false;
            }
            // The count returned is the number of recorded code changes, not the number of failed
            // entries: three failures with the same code return 1.
            return errCnt;
        }

        /// <summary>
        /// Works like ReadFromDrivers, but appends straight to the caller's writeResults and adds
        /// to errCnt by ref. A successful driver adds its own ErrorCnt; a failed or timed-out
        /// driver adds one per parameter. Only the calling thread touches writeResults.
        /// </summary>
        private void WriteToDrivers(Dictionary<Driver, List<WriteParameterData>> parameterValuesPerDriver, List<WriteParameterResult> writeResults, uint handleClient, ref int errCnt)
        {
            var threadsPerDriver = new Dictionary<Driver, ThreadWithTimeout>();
            foreach (Driver driver in parameterValuesPerDriver.Keys)
            {
                _log.RNeop?.Neop("write to driver", handleClient, driver.Name, parameterValuesPerDriver.Values.Count);
                Thread thread = new Thread(() => WriteParametersPerDeviceThread(handleClient, driver, parameterValuesPerDriver[driver]));
                thread.Start();
                threadsPerDriver.Add(driver, new ThreadWithTimeout(thread, TimeSpan.FromMilliseconds(20000)));
            }
            foreach (Driver driver in parameterValuesPerDriver.Keys)
            {
                uint error = 0;
                if (threadsPerDriver[driver].Thread.Join(threadsPerDriver[driver].RemainingTimeout()))
                {
                    _log.RNeop?.Neop("evaluate write from driver", handleClient, driver.Name);
                    byte lockCnt = ++_writeResultsPerDriverLockCnt;
                    _log.RSync?.Sync(SyncSteps.LockIn, nameof(_writeResultsPerDriver), _writeResultsPerDriver.GetHashCode(), lockCnt);
                    lock (_writeResultsPerDriver)
                    {
                        _log.RSync?.Sync(SyncSteps.LockOut, nameof(_writeResultsPerDriver), _writeResultsPerDriver.GetHashCode(), lockCnt);
                        if (_writeResultsPerDriver[driver].Success)
                        {
                            _log.RDbg?.Dbg("write succeeded", driver.Name, _writeResultsPerDriver[driver].WriteResults.Count, _writeResultsPerDriver[driver].ErrorCnt);
                            writeResults.AddRange(_writeResultsPerDriver[driver].WriteResults);
                            errCnt += _writeResultsPerDriver[driver].ErrorCnt;
                        }
                        else
                        {
                            error = _writeResultsPerDriver[driver].Error.ErrorCode;
                            _log.ROn?.Error("summerized error, set error to all driver's parameters", handleClient, driver.Name, parameterValuesPerDriver[driver].Count, error);
                        }
                    }
                    _log.RSync?.Sync(SyncSteps.Unlock, nameof(_writeResultsPerDriver), _writeResultsPerDriver.GetHashCode(), lockCnt);
                }
                else
                {
                    // As on the read side, a timeout gives its own error code to every parameter
                    // of the driver that overran.
                    threadsPerDriver[driver].Thread.Abort();
                    error = 0xDDE1000D;
                    _log.ROn?.Error("write thread timeout, set error to all driver's parameters", handleClient, driver.Name, parameterValuesPerDriver[driver].Count,
                        20000, error);
                }
                if (error != 0)
                {
                    foreach (WriteParameterData parameterData in parameterValuesPerDriver[driver])
                    {
                        writeResults.Add(new WriteParameterResult(parameterData.Parameter, new Soltano.Service.Contracts.Error(error, 4096)));
                        errCnt++;
                    }
                }
            }
            byte lockCnt2 = ++_writeResultsPerDriverLockCnt;
            _log.RSync?.Sync(SyncSteps.LockIn, nameof(_writeResultsPerDriver), _writeResultsPerDriver.GetHashCode(), lockCnt2);
            lock (_writeResultsPerDriver)
            {
                _log.RSync?.Sync(SyncSteps.LockOut, nameof(_writeResultsPerDriver), _writeResultsPerDriver.GetHashCode(), lockCnt2);
                // This is cleared for the same TryAdd reason as on the read side; without it, the
                // next call would read this call's results.
                _writeResultsPerDriver.Clear();
            }
            _log.RSync?.Sync(SyncSteps.Unlock, nameof(_writeResultsPerDriver), _writeResultsPerDriver.GetHashCode(), lockCnt2);
        }

        /// <summary>
        /// The write-side counterpart of ReadParametersPerDriverThread: the driver call runs
        /// without a lock and only the store is locked.
        /// </summary>
        private void WriteParametersPerDeviceThread(uint handleClient, Driver driver, ICollection<WriteParameterData> parameterValuesToWrite)
        {
            _log.RNeop?.Neop("start", handleClient, driver.Name, parameterValuesToWrite.Count);
            WriteParametersResult writeResults = driver.WriteParameters(parameterValuesToWrite);
            byte lockCnt = ++_writeResultsPerDriverLockCnt;
            _log.RSync?.Sync(SyncSteps.LockIn, nameof(_writeResultsPerDriver), _writeResultsPerDriver.GetHashCode(), lockCnt);
            lock (_writeResultsPerDriver)
            {
                _log.RSync?.Sync(SyncSteps.LockOut, nameof(_writeResultsPerDriver), _writeResultsPerDriver.GetHashCode(), lockCnt);
                _writeResultsPerDriver.TryAdd(driver, writeResults); // TryAdd is atomar, so lock might be unnecessary here
            }
            _log.RSync?.Sync(SyncSteps.Unlock, nameof(_writeResultsPerDriver), _writeResultsPerDriver.GetHashCode(), lockCnt);
            _log.RNeop?.Neop("terminate", handleClient, driver.Name, writeResults.Error.ErrorCode);
        }
    }
}
