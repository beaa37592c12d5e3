/*
 * Wraps a GCI protocol object so that a link can connect, read and write device parameters, and
 * keep the connection alive. Every call into the protocol object runs under one shared lock, so
 * user requests, connects and the background keep-alive thread never overlap on the wire.
 * Connecting stores the negotiated segment size and supported services, then starts the keep-alive
 * thread if the configuration enables it. Read and write calls stop early on a pending error;
 * after a connection error they reconnect the bus once and repeat the request inside the same
 * lock. GetDeviceType probes the device through ReadParameter and fills DeviceInfo, which
 * SetGciPropertiesByDeviceInfo and the block transfer limits depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;
using Soltano.Protocol.Gci;

namespace Soltano.Driver.Common.Gci
{
    public abstract class LinkUsingGci : LinkCommon
    {
        

        /// <summary>
        /// Starts with default properties, and is put back to defaults whenever a connect fails, so
        /// stale negotiated values never outlive a failed connection.
        /// </summary>
        protected GciProperties GciProperties { get; set; } = new GciProperties();

        /// <summary>
        /// Created once in the constructor and used for the object's whole lifetime; each access to
        /// it is wrapped in a lock on _gciAccLock.
        /// </summary>
        private readonly ProtocolGci _protocolGci;
        /// <summary>
        /// Created signaled here, but StartGciKeepAlive replaces it with an unsignaled event. Each
        /// Set wakes the keep-alive thread early, and that wake-up skips the send, so the thread
        /// only transmits after a full quiet interval.
        /// </summary>
        protected AutoResetEvent TxEvent = new AutoResetEvent(true);
        /// <summary>
        /// The single lock that serializes every protocol call, whether it comes from the caller or
        /// from the keep-alive thread.
        /// </summary>
        private readonly object _gciAccLock = new object();
        private Thread KeepAliveThread { get; set; }
        /// <summary>
        /// Polled by the keep-alive loop at the top of each pass; setting it alone does not wake
        /// the thread, so DisconnectGci also sets TxEvent.
        /// </summary>
        protected bool StopKeepAliveThread;

        protected bool UseGciKeepAlive;
        /// <summary>
        /// Milliseconds, because it is passed directly to WaitOne and also bounds the Join in
        /// DisconnectGci at twice this value.
        /// </summary>
        protected int KeepAliveInterval;
        private const int KeepAliveIntervalDefault = 5000;
        /// <summary>
        /// 0 means keep-alive is off unless the configuration sets "UseGciKeepAlive" to exactly 1;
        /// any other value also leaves it off.
        /// </summary>
        private const int UseGciKeepAliveDefault = 0;
        /// <summary>
        /// Only tags log entries, so that lock requested, entered and released events can be
        /// matched. As a byte it wraps from 255 to 0 in the default unchecked context.
        /// </summary>
        private byte _gciAccLockCnt = 0;

        /// <summary>
        /// Adds LogCat.Cycle to the caller's mask before passing it to the base class.
        /// </summary>
        protected LinkUsingGci(DriverCommon driverParent, Dictionary<string, string> configData,
            ISoltanoLog log, LogCat logMask)
            :
            base(driverParent, configData, log, logMask | LogCat.Cycle)
        {
            _protocolGci = new ProtocolGci(this, configData, log, LogMask);
        }

        /// <summary>
        /// Connects with argument 0 and no explicit segment size or services. On success it copies
        /// the negotiated values out of the protocol object before starting keep-alive, so the
        /// keep-alive thread never runs against default properties.
        /// </summary>
        protected DriverResult ConnectGci()
        {
            Log.RNeop?.Neop("enter", Id, LogMask);

            // Cleared before connecting, because while it is set the keep-alive sends and the
            // reconnect-and-repeat paths are skipped.
            DisconnectPending = false;

            _protocolGci.LinkId = Id;
            // lock to avoid being interrupted by GCI KeepAliveThread
            // this functions runs only when the keep alive thread is stopped - here no critical delays occur

            DriverResult result;
            var lockCount = ++_gciAccLockCnt;
            Log.RSync?.Sync(SyncSteps.LockGci, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);
            lock (_gciAccLock)
            {
                Log.RSync?.Sync(SyncSteps.LockGciEntered, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);

                result = _protocolGci.Connect(0);
            }

            Log.RSync?.Sync(SyncSteps.LockGciReleased, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);

            // On failure the keep-alive thread is not started and the properties go back to
            // defaults.
            if (result.Failed)
            {
                GciProperties = new GciProperties();

                Log.ROn?.Abort("GCI connect failed", Id, result.ErrorCode, LogMask);
                return result;
            }

            GciProperties = new GciProperties(_protocolGci.SegmSize, _protocolGci.SuppSvc);
            StartGciKeepAlive();

            Log.RNeop?.Neop("leave", Id, result.ErrorCode, LogMask);

            return result;
        }

        /// <summary>
        /// Disposes only the event; it does not stop the keep-alive thread, so DisconnectGci is
        /// expected to have run first.
        /// </summary>
        protected virtual void DisposeGci()
        {
            TxEvent.Dispose();
        }

        /// <summary>
        /// Same sequence as the parameterless overload, except that the link Id, the requested
        /// segment size and the services are handed to the protocol connect. Afterwards the stored
        /// properties are read back from the protocol object rather than taken from the arguments.
        /// </summary>
        public DriverResult ConnectGci(uint segmSize, SupportedServices suppSvc)
        {
            Log.RStd?.Std("enter", Id, segmSize, suppSvc.ToString(),LogMask);

            DisconnectPending = false;

            _protocolGci.LinkId = Id;

            // lock to avoid being interrupted by GCI KeepAliveThread
            // this functions runs only when the keep alive thread is stopped - here no critical delays occur

            DriverResult result;
            var lockCount = ++_gciAccLockCnt;
            Log.RSync?.Sync(SyncSteps.LockGci, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);
            lock (_gciAccLock)
            {
                Log.RSync?.Sync(SyncSteps.LockGciEntered, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);

                result = _protocolGci.Connect(Id, segmSize, suppSvc);
            }

            Log.RSync?.Sync(SyncSteps.LockGciReleased, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);

            if (result.Failed)
            {
                GciProperties = new GciProperties();

                Log.ROn?.Abort("GCI connect failed", Id, result.ErrorCode, LogMask);
                return result;
            }

            GciProperties = new GciProperties(_protocolGci.SegmSize, _protocolGci.SuppSvc);
            StartGciKeepAlive();

            Log.RStd?.Std("leave", Id, result.ErrorCode, LogMask);

            return result;
        }

        /// <summary>
        /// Only stops the keep-alive thread; it sends nothing on the protocol and always returns a
        /// default (successful) result.
        /// </summary>
        protected DriverResult DisconnectGci()
        {
            Log.RNeop?.Neop("enter", Id, LogMask);

            if (UseGciKeepAlive)
            {
                // The flag is set before the event, so the woken thread sees it when its loop
                // condition is checked and leaves instead of waiting again.
                StopKeepAliveThread = true;
                Log.RSync?.Sync(SyncSteps.SetSyncEvent, "_txEvent", TxEvent.GetHashCode());
                TxEvent.Set();
                // Waits up to two keep-alive intervals for the loop to finish. Example: with the
                // 5000 ms default it waits 10000 ms before forcing the thread down.
                if (!KeepAliveThread.Join(KeepAliveInterval * 2))
                    KeepAliveThread.Abort();

            }


            Log.RNeop?.Neop("leave", Id, LogMask, Logger.Contracts.LogCat.Clock);

            return new DriverResult();
        }


        /// <summary>
        /// Adjusts the negotiated service flags for known device types and therefore has to run
        /// after a successful connect and after DeviceInfo is filled. Variable-length block reads
        /// and writes are switched off for every device. Type 0x84 matches two checks, so it ends
        /// up with block read enabled and block write disabled.
        /// </summary>
        protected void SetGciPropertiesByDeviceInfo(DeviceInfo deviceInfo, ConnectionType connectionType)
        {
            GciProperties.SuppSvc.ParReadBlkVarSupported = false;
            GciProperties.SuppSvc.ParWriteBlkVarSupported = false;

            if (deviceInfo.DeviceType == 0x94 ||    // generic E94
                deviceInfo.DeviceType == 0x84       // generic E84
                )
            {
                Log.RStd?.Std("RB by type", deviceInfo.DeviceType, Id, LogMask);
                GciProperties.SuppSvc.ParReadBlkSupported = true;
            }

            if (deviceInfo.DeviceType == 0x95 ||
                deviceInfo.DeviceType == 0x84 ||    // generic E84
                deviceInfo.DeviceType == 0x55)      // generic IO55
            {
                Log.RStd?.Std("WB disabled by type", deviceInfo.DeviceType, Id, LogMask);
                GciProperties.SuppSvc.ParWriteBlkSupported = false;
            }

            if (deviceInfo.DeviceType == 0x55 ||    // generic IO55
                deviceInfo.DeviceType == 0x65)      // generic IO65
            {
                // The segment size is reset only for these two types and only over on-board USB.
                // The lock is needed because the keep-alive thread may already be running at this
                // point.
                if (connectionType == ConnectionType.OnBoardUsb)
                {
                    Log.RStd?.Std("Reset segment size", deviceInfo.DeviceType, Id, LogMask);
                    lock (_gciAccLock)
                    {
                        _protocolGci.ReSetSegmentSize();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the configuration again on every connect, so a changed "UseGciKeepAlive" or
        /// "GciKeepAliveCycle" value takes effect at the next connection.
        /// </summary>
        private void StartGciKeepAlive()
        {
            UseGciKeepAlive = (int) DriverHelper.GetConfigValue(ConfigData, "UseGciKeepAlive",UseGciKeepAliveDefault, typeof(int), Log, LogMask) == 1;
            if (UseGciKeepAlive)
            {
               
                // A fresh unsignaled event makes the first wait run for the full interval instead
                // of returning at once.
                TxEvent = new AutoResetEvent(false);
                KeepAliveInterval = (int)DriverHelper.GetConfigValue(ConfigData, "GciKeepAliveCycle", KeepAliveIntervalDefault, typeof(int), Log, LogMask);

                StopKeepAliveThread = false;
                // A new thread is created on each connect, and DisconnectGci relies on
                // KeepAliveThread pointing at the most recent one.
                KeepAliveThread = new Thread(KeepAliveThreadProcedure) { Priority = ThreadPriority.BelowNormal };
                KeepAliveThread.Start();
            }
            else
            {
                Log.RNeop?.Neop("no GciKeepAlive", Id, LogMask,Logger.Contracts.LogCat.Clock);
            }
        }

        /// <summary>
        /// Each pass waits up to KeepAliveInterval. A signal means the link is stopping or the wait
        /// was cut short, and no keep-alive is sent. A timeout sends one keep-alive under the
        /// shared lock, unless a disconnect is pending or an error is pending; a pending error is
        /// only logged, and the loop keeps going.
        /// </summary>
        private void KeepAliveThreadProcedure()
        {
            Log.RNeop?.Neop("enter", Id, LogMask);

            while (!StopKeepAliveThread)
            {
                Log.RSync?.Sync(SyncSteps.WaitForSyncEvent, "_txEvent", TxEvent.GetHashCode());
                var syncEvent = TxEvent.WaitOne(KeepAliveInterval);
                Log.RSync?.Sync(SyncSteps.GotSyncEvent, "_txEvent", TxEvent.GetHashCode(), syncEvent);
                // syncEvent is true when TxEvent was set and false when the wait timed out; only a
                // timeout leads to a send.
                if (!syncEvent && !DisconnectPending)
                {
                    if (!PendingError.Failed)
                    {
                        var lockCount = ++_gciAccLockCnt;
                        Log.RSync?.Sync(SyncSteps.LockGci, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);
                        lock (_gciAccLock)
                        {
                            Log.RSync?.Sync(SyncSteps.LockGciEntered, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);

                            Log.RStd?.Std("KeepAlive", Id, LogMask);

                            _protocolGci.SendKeepAlive();
                        }

                        Log.RSync?.Sync(SyncSteps.LockGciReleased, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);
                    }
                    else
                    {
                        Log.Error("pending", PendingError.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);

                    }
                    

                }
            }
            Log.RNeop?.Neop("leave", Id, LogMask);

        }

        /// <summary>
        /// Returns the pending error at once unless force is true; WriteParameter and the bulk
        /// calls have no such override. The lock is held across the first read, the reconnect and
        /// the single retry, so the keep-alive thread cannot send in between. A second connection
        /// error is returned as it is, without another reconnect.
        /// </summary>
        public override DrvReadParameterResult ReadParameter(DrvParameter parameter, bool force = false)
        {
            Log.RNeop?.Neop("enter", parameter.Id, LogMask, Logger.Contracts.LogCat.Communication);

            if (PendingError.Failed && !force)
            {
                Log.Abort("pending", PendingError.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);
                return new DrvReadParameterResult(parameter, PendingError);
            }

            DrvReadParameterResult result;
            var lockCount = ++_gciAccLockCnt;
            Log.RSync?.Sync(SyncSteps.LockGci, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);
            lock (_gciAccLock)
            {
                Log.RSync?.Sync(SyncSteps.LockGciEntered, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);

                result = _protocolGci.ReadParameter(parameter);

                // No reconnect while a disconnect is pending, so a connection that is being closed
                // on purpose is not reopened.
                if (!DisconnectPending && IsConnectionError(result.ErrorCode))
                {
                    Log.ROn?.Error("conn err: reconnect and repeat", Id, result.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);

                    var reconRes = ReconnectBus();
                    if (reconRes.Failed)
                    {
                        Log.ROn?.Abort("reconnect failed", Id, reconRes.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);

                        // This return leaves the lock block early, so the release is logged here
                        // as well as after the block.
                        Log.RSync?.Sync(SyncSteps.LockGciReleased, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);
                        return new DrvReadParameterResult(parameter, reconRes);
                    }

                    result = _protocolGci.ReadParameter(parameter);
                }
            }

            Log.RSync?.Sync(SyncSteps.LockGciReleased, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);

            if (result.Failed)
                Log.ROn?.Abort(parameter.Id, result.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);
            else
            {
                Log.RNeop?.Neop("leave", parameter.Id, result.Value, result.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);
            }

            return result;
        }

        /// <summary>
        /// Follows the same pending-error check, lock, reconnect and single-retry pattern as
        /// ReadParameter, but without a force override.
        /// </summary>
        public override DrvWriteParameterResult WriteParameter(DrvWriteParameterRequest valuePerParameter)
        {
            var parameter = valuePerParameter.Parameter;
            var value = valuePerParameter.Value;

            Log.RNeop?.Neop("enter", parameter.Id, value, LogMask, Logger.Contracts.LogCat.Communication);

            if (PendingError.Failed)
            {
                Log.Abort("pending", PendingError.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);
                return new DrvWriteParameterResult(parameter, PendingError);
            }

            DrvWriteParameterResult result;
            var lockCount = ++_gciAccLockCnt;
            Log.RSync?.Sync(SyncSteps.LockGci, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);
            lock (_gciAccLock)
            {
                Log.RSync?.Sync(SyncSteps.LockGciEntered, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);

                result = _protocolGci.WriteParameter(valuePerParameter);

                if (!DisconnectPending && IsConnectionError(result.ErrorCode))
                {
                    Log.ROn?.Error("conn err: reconnect and repeat", Id, result.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);

                    var reconRes = ReconnectBus();
                    if (reconRes.Failed)
                    {
                        Log.ROn?.Abort("reconnect failed", Id, reconRes.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);

                        Log.RSync?.Sync(SyncSteps.LockGciReleased, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);
                        return new DrvWriteParameterResult(parameter, reconRes) ;
                    }

                    result = _protocolGci.WriteParameter(valuePerParameter);
                }
            }

            Log.RSync?.Sync(SyncSteps.LockGciReleased, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);


            if (result.Failed)
            {
                Log.ROn?.Error(parameter.Id, result.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);
            }
            else
            {
                Log.RStd?.Std("leave", parameter.Id, value, result.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);
            }

            return result;
        }

        /// <summary>
        /// The parameters are turned into a list at most once, because the count is logged and the
        /// same collection is sent twice when a retry happens. maxValueUpload caps how many values
        /// the protocol handles per transfer for older or specific devices; uint.MaxValue means no
        /// cap.
        /// </summary>
        public override DrvReadParametersResult ReadParameters(IEnumerable<DrvParameter> parameters)
        {
            var paramsCollection = parameters as IList<DrvParameter> ?? parameters.ToList();
            Log.RStd?.Std("enter", Id, paramsCollection.Count, LogMask, Logger.Contracts.LogCat.Communication);

            if (PendingError.Failed)
            {
                Log.Abort("pending", PendingError.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);
                return new DrvReadParametersResult(PendingError.ErrorCode);
            }

            var maxValueUpload = uint.MaxValue;
            // DeviceInfo.Version is packed as in GetVersionFromString. Example: "1.2.3" packs to
            // 0x01020300, which is below 0x1030000, so a 0x95 device at that version gets a limit
            // of 59.
            if (DeviceInfo.DeviceType == 0x95 && DeviceInfo.Version < 0x1030000)
            {
                maxValueUpload = 59;
            }
            else if (DeviceInfo.DeviceType == 0x94 ||
                DeviceInfo.DeviceType == 0x84)
            {
                maxValueUpload = 20;
            }

            DrvReadParametersResult result;
            var lockCount = ++_gciAccLockCnt;
            Log.RSync?.Sync(SyncSteps.LockGci, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);
            lock (_gciAccLock)
            {
                Log.RSync?.Sync(SyncSteps.LockGciEntered, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);

                result = _protocolGci.ReadParameters(paramsCollection, maxValueUpload);

                if (!DisconnectPending && IsConnectionError(result.ErrorCode))
                {
                    Log.ROn?.Error("conn err: reconnect and repeat", Id, result.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);

                    var reconRes = ReconnectBus();
                    if (reconRes.Failed)
                    {
                        Log.ROn?.Abort("reconnect failed", Id, paramsCollection.Count, reconRes.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);

                        Log.RSync?.Sync(SyncSteps.LockGciReleased, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);

                        // On reconnect failure the result carries the requested parameters
                        // together with the error; the write counterpart returns only the error
                        // code.
                        return new DrvReadParametersResult(paramsCollection, reconRes.ErrorCode);
                    }

                    result = _protocolGci.ReadParameters(paramsCollection, maxValueUpload);
                }
            }


            Log.RSync?.Sync(SyncSteps.LockGciReleased, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);
            if (result.Failed)
                Log.ROn?.Abort(Id, paramsCollection.Count, result.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);
            else
            {
                Log.RStd?.Std("leave", Id, paramsCollection.Count, result.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);
            }

            return result;
        }

        /// <summary>
        /// Mirrors ReadParameters, using the same device-dependent upload limit, lock, and single
        /// reconnect-and-retry.
        /// </summary>
        public override DrvWriteParametersResult WriteParameters(
            ICollection<DrvWriteParameterRequest> valuesPerParameter)
        {
            Log.RStd?.Std("enter", Id, valuesPerParameter.Count, LogMask, Logger.Contracts.LogCat.Communication);

            if (PendingError.Failed)
            {
                Log.Abort("pending", PendingError.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);
                return new DrvWriteParametersResult(PendingError.ErrorCode);
            }

            var maxValueUpload = uint.MaxValue;
            if (DeviceInfo.DeviceType == 0x95 && DeviceInfo.Version < 0x1030000)
            {
                maxValueUpload = 59;
            }
            else if (DeviceInfo.DeviceType == 0x94 ||
                DeviceInfo.DeviceType == 0x84)
            {
                maxValueUpload = 20;
            }

            DrvWriteParametersResult result;
            var lockCount = ++_gciAccLockCnt;
            Log.RSync?.Sync(SyncSteps.LockGci, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);
            lock (_gciAccLock)
            {
                Log.RSync?.Sync(SyncSteps.LockGciEntered, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);

                result = _protocolGci.WriteParameters(valuesPerParameter, maxValueUpload);

                if (!DisconnectPending && IsConnectionError(result.ErrorCode))
                {
                    Log.ROn?.Error("conn err: reconnect and repeat", Id, result.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);

                    var reconRes = ReconnectBus();
                    if (reconRes.Failed)
                    {
                        Log.ROn?.Abort("reconnect failed", Id, valuesPerParameter.Count, reconRes.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);

                        Log.RSync?.Sync(SyncSteps.LockGciReleased, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);

                        return new DrvWriteParametersResult(reconRes.ErrorCode);
                    }

                    result = _protocolGci.WriteParameters(valuesPerParameter, maxValueUpload);
                }
            }

            Log.RSync?.Sync(SyncSteps.LockGciReleased, nameof(_gciAccLock), _gciAccLock.GetHashCode(), lockCount);

            if (result.Failed)
                Log.ROn?.Abort(Id, valuesPerParameter.Count, result.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);
            else
            {
                Log.RStd?.Std("leave", Id, valuesPerParameter.Count, result.NoErrCnt, result.ErrorCode, LogMask, Logger.Contracts.LogCat.Communication);
            }

            return result;
        }

        /// <summary>
        /// Packs dot-separated decimal parts into a uint, one byte per part, with the first part in
        /// the most significant byte. Example: "1.2.3" gives 3&lt;&lt;8, then 2&lt;&lt;16, then
        /// 1&lt;&lt;24, for a total of 0x01020300. Each part must parse as a byte (0 to 255);
        /// otherwise Convert.ToByte throws.
        /// </summary>
        private static uint GetVersionFromString(string versionStr)
        {
            var numbers = versionStr.Split('.');
            uint rtnVersion = 0;
            for (var i = numbers.Length - 1; i >= 0; i--)
            {
                var tmpVersion = (uint)Convert.ToByte(numbers[i]) << (3 - i) * 8;

                rtnVersion += tmpVersion;
            }

            return rtnVersion;
        }

        /// <summary>
        /// Reads the version text through ReadParameter, so the pending-error check and reconnect
        /// logic apply to it. If that read fails, DeviceInfo keeps the class but has no version.
        /// </summary>
        private void ReadVersionAndFillDeviceType(uint deviceClass, ushort versionIndex, byte versionSubIndex)
        {
            var parameter = new DrvParameter(Id, uint.MaxValue, versionIndex, versionSubIndex, 8);
            var response = ReadParameter(parameter);
            if (response.Success)
            {
                // convert version string into uint value
                var version = GetVersionFromString(response.Value.ToString());

                DeviceInfo = new DeviceInfo(deviceClass, version);
            }
            else
            {
                DeviceInfo = new DeviceInfo(deviceClass);
            }
        }

        /// <summary>
        /// Probes three ways in turn and stops at the first read that succeeds: a string at code
        /// 200 (E94 or E84), then a string at 0x2000 sub 5 (IOFW5 or IOFW6), then a number at
        /// 0x1018 sub 2. A successful read with an unrecognized value does not fall through to the
        /// next probe. It resets DeviceInfo and returns without the final log.
        /// </summary>
        public void GetDeviceType()
        {
            uint dtype;

            var parameter = new DrvParameter(Id, uint.MaxValue, DriverHelper.Code2Index(200), 0, 8);
            var response = ReadParameter(parameter);
            if (response.Success)
            {
                // The match ignores case and checks only the start of the string, so any text
                // beginning with "e94" selects type 0x94.
                if (response.Value.ToString().StartsWith("E94", StringComparison.OrdinalIgnoreCase))
                    dtype = 0x94;
                else if (response.Value.ToString().StartsWith("E84", StringComparison.OrdinalIgnoreCase))
                    dtype = 0x84;
                else
                {
                    Log.ROn?.Abort("unexpected device class", Id, response.Value.ToString(), LogMask);
                    DeviceInfo = new DeviceInfo();
                    return;
                }

                ReadVersionAndFillDeviceType(dtype, DriverHelper.Code2Index(99), 0);
            }
            else
            {
                parameter = new DrvParameter(Id, uint.MaxValue, 0x2000, 5, 8);
                response = ReadParameter(parameter);
                if (response.Success)
                {
                    if (response.Value.ToString().StartsWith("IOFW5", StringComparison.OrdinalIgnoreCase))
                        dtype = 0x55;
                    else if (response.Value.ToString().StartsWith("IOFW6", StringComparison.OrdinalIgnoreCase))
                        dtype = 0x65;
                    else
                    {
                        Log.ROn?.Abort("unexpected device class", Id, response.Value.ToString(), LogMask);
                        DeviceInfo = new DeviceInfo();
                        return;
                    }

                    ReadVersionAndFillDeviceType(dtype, 0x2000, 4);
                }
                else
                {
                    parameter = new DrvParameter(Id, uint.MaxValue, 0x1018, 2, 19);
                    response = ReadParameter(parameter);
                    if (response.Success)
                    {
                        // Only the upper 16 bits are compared, so every value sharing those bits
                        // selects type 0x95.
                        if (((uint)response.Value & 0xFFFF0000) == 0x19000000)
                            dtype = 0x95;
                        else
                        {
                            Log.ROn?.Abort("unexpected device class", Id, (uint)response.Value, LogMask);
                            DeviceInfo = new DeviceInfo();
                            return;
                        }

                        parameter = new DrvParameter(Id, uint.MaxValue, 0x1018, 3, 19);
                        response = ReadParameter(parameter);
                        if (response.Success)
                        {
                            // This version arrives as a number rather than a string and is shifted
                            // one byte left, so the result lines up with the packing used for
                            // string versions.
                            var version = (uint)response.Value << 8;
                            DeviceInfo = new DeviceInfo(dtype, version);
                        }
                        else
                        {
                            DeviceInfo = new DeviceInfo(dtype);
                        }

                    }
                    else
                    {
                        // Failure of all three probes leaves a default DeviceInfo. ReadParameters
                        // and WriteParameters then use no upload cap, and
                        // SetGciPropertiesByDeviceInfo applies none of its type-specific changes.
                        Log.ROn?.Abort("no valid response from device", Id, response.ErrorCode, LogMask);
                        DeviceInfo = new DeviceInfo();
                        return;
                    }
                }
            }

            Log.RStd?.Std(Id, DeviceInfo.DeviceType, DeviceInfo.Version, LogMask);
        }

    }
}
