/*
 * Abstract base for links that holds the configuration map, log, log mask, parent driver and
 * connection flags shared by concrete links. Subclasses supply parameter access, connect and
 * disconnect, frame transmit and receive, and the protected bus connect and disconnect steps.
 * ReconnectBus combines those two steps as disconnect then connect under one lock and returns the
 * first failing result.
 */
using System.Collections.Generic;
using System.Threading;
using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;

namespace Soltano.Driver.Common
{
    public abstract class LinkCommon : ILinkCommon
    {
        protected const ushort LanrovelVendorId = 0x3b;
        public DeviceInfo DeviceInfo;
        /// <summary>
        /// Serializes ReconnectBus so the disconnect and connect steps of two callers cannot
        /// interleave on the same link.
        /// </summary>
        private readonly object _reconnectLock = new object();
        /// <summary>
        /// Byte counter used only as a tag that pairs the lock, locked and release log entries of
        /// one ReconnectBus call; it wraps from 255 back to 0.
        /// </summary>
        private byte _reconnectLockCnt;
        public abstract DrvReadParameterResult ReadParameter(DrvParameter parameter, bool force = false);
        public abstract DrvWriteParameterResult WriteParameter(DrvWriteParameterRequest valuePerParameter);
        public abstract DrvReadParametersResult ReadParameters(IEnumerable<DrvParameter> parameters);
        public abstract DrvWriteParametersResult WriteParameters(ICollection<DrvWriteParameterRequest> valuesPerParameter);
        public abstract DriverResult Connect();
        public abstract DriverResult Disconnect();
        protected abstract DriverResult ConnectBus();
        protected abstract DriverResult DisconnectBus();
        public abstract bool IsConnectionError(uint errCode);
        public abstract TxFrameRes TransmitRqstFrame(byte[] data, int timeout);
        public abstract RxFrameRes ReceiveRespFrame(uint bufferSize, int timeout);
        protected ISoltanoLog Log { get; set; }
        protected LogCat LogMask { get; set; }
        public string Id { get; set; }
        protected Dictionary<string, string> ConfigData { get; }
        public bool Connected { get; set; }
        protected bool LostConnection { get; set; } = true;
        protected DriverCommon DriverParent { get; }
        public uint ReferenceCnt { get; set; }
        protected bool DisconnectPending { get; set; }
        /// <summary>
        /// Starts as a default DriverResult, so it holds an object from construction on.
        /// </summary>
        protected DriverResult PendingError { get; set; } = new DriverResult();

        protected LinkCommon(DriverCommon driverParent, Dictionary<string, string> configData, ISoltanoLog log, LogCat logMask)
        {
            DriverParent = driverParent;
            ConfigData = configData;
            // A new link starts with one reference.
            ReferenceCnt = 1;
            this.Log = log;
            this.LogMask = logMask;
            // Starts with DeviceType 0 and Version 0 until a subclass fills them in.
            this.DeviceInfo = new DeviceInfo();
        }

        /// <summary>
        /// Does nothing here; subclasses override it to release what they hold.
        /// </summary>
        public virtual void Dispose()
        { }

        public DriverResult ReconnectBus()
        {
            Log.RStd?.Std("enter", Id, LogMask);
            DriverResult result;
            // Incremented before the lock is taken, so the Lock log entry already carries this
            // call's tag.
            var reconnectlockHashCode = ++_reconnectLockCnt;
            Log.RSync?.Sync(SyncSteps.Lock, nameof(_reconnectLock), _reconnectLock.GetHashCode(), reconnectlockHashCode);
            lock (_reconnectLock)
            {
                Log.RSync?.Sync(SyncSteps.Locked, nameof(_reconnectLock), _reconnectLock.GetHashCode(), reconnectlockHashCode);

                // Disconnect comes first; if it fails, ConnectBus is not tried and the failed
                // result is returned.
                result = DisconnectBus();
                if (result.Failed)
                {
                    Log.ROn?.Abort("Disconnect failed", Id, result.ErrorCode, LogMask);
                    // Early returns skip the release log after the lock block, so each one writes
                    // its own release entry; the lock itself is released by the lock statement.
                    Log.RSync?.Sync(SyncSteps.Release, nameof(_reconnectLock), _reconnectLock.GetHashCode(), reconnectlockHashCode);
                    return result;
                }

                result = ConnectBus();
                if (result.Failed)
                {
                    Log.ROn?.Abort("Connect failed", Id, result.ErrorCode, LogMask);
                    Log.RSync?.Sync(SyncSteps.Release, nameof(_reconnectLock), _reconnectLock.GetHashCode(), reconnectlockHashCode);
                    return result;
                }
            }
            Log.RSync?.Sync(SyncSteps.Release, nameof(_reconnectLock), _reconnectLock.GetHashCode(), reconnectlockHashCode);

            Log.RStd?.Std("leave", Id, LogMask);
            // On success this is the result of ConnectBus.
            return result;
        }
    }
}
