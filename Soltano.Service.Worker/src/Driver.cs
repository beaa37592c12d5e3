/*
 * Holds the state of one driver wrapper and its reference-counted open and close. The first Open
 * initializes the driver, sets IsOpen and starts the monitoring thread. Later Open calls only
 * raise the count. The Close that brings the count to zero clears IsOpen, stops the thread and
 * shuts the driver down.
 */
using System;
using System.Threading;

using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;

namespace Soltano.Service.Worker
{
    using static DrvLogMasks;

    public partial class Driver
    {
        const LogCat LogMask = CAT_CONNECTION;

        internal readonly IDriver DriverInterface;
        private readonly ISoltanoLog _log;

        /// <summary>
        /// This is the number of Open calls minus Close calls. It is changed without locking, so
        /// Open and Close are expected to come from one thread at a time.
        /// </summary>
        private uint _openCount = 0;
        /// <summary>
        /// The monitoring loop reads this flag to skip its end-of-cycle wait once Close has begun.
        /// </summary>
        private bool _closeRequested = false;
        /// <summary>
        /// This is shared with the monitoring thread through Interlocked. Any value above zero
        /// pauses monitoring reads.
        /// </summary>
        private int _updateSuspensionCount = 0;

        public SoltanoServerWorker Server { get; }
        public string Id { get; }
        public string Name { get; }
        public bool IsOpen { get; private set; }
        /// <summary>
        /// The 200 ms default applies only until StartMonitoring replaces it with the driver's read
        /// cycle.
        /// </summary>
        public TimeSpan MonitoringRefreshCycle { get; private set; } = new TimeSpan(0, 0, 0, 0, 200);

        public Driver(SoltanoServerWorker server, IDriver driver, ISoltanoLog log)
        {
            _log = log;
            DriverInterface = driver;
            Id = driver.Id;
            Name = driver.Name;
            Server = server;
            // The event starts unsignaled, so the first monitoring wait runs its full time unless
            // something sets it.
            ImmediateUpdateEvent = new AutoResetEvent(false);
            _log.RStd?.Std("new driver", Name);
        }

        public void Open()
        {
            _log.RNeop?.Neop("enter", Name);
            // Calling Open twice gives a count of 2, and the second call returns here. A later
            // Close brings it to 1 and leaves the driver open.
            _openCount++;
            if (_openCount > 1)
            {
                _log.RStd?.Std("leave, already open", Name, _openCount);
                return;
            }

            if (IsOpen)
            {
                _log.RStd?.Std("leave, already open", Name, IsOpen);
                return;
            }

            _log.RStd?.Std("initialize driver", Name);
            try
            {
                DriverInterface.Initialize();
            }
            catch
            {
                _openCount--;
                throw;
            }
            _closeRequested = false;
            // IsOpen must be true before StartMonitoring, because the monitoring loop runs only
            // while IsOpen holds.
            IsOpen = true;

            StartMonitoring();

            _log.RNeop?.Neop("leave", Name);
        }

        public void Close()
        {
            _log.RNeop?.Neop("enter", Name);
            // A Close without a matching Open wraps this unsigned count past zero. The driver then
            // stays open, because the count is above zero.
            _openCount--;
            if (_openCount > 0)
            {
                _log.RStd?.Std("leave, remain open", Name, _openCount);
                return;
            }

            _log.RStd?.Std("Close", Name);
            _closeRequested = true;
            // Both flags are set before StopMonitoring, so the loop ends and the Join can succeed
            // within two cycles.
            IsOpen = false;

            StopMonitoring();
            _log.RStd?.Std("Shut down", Name);

            // The driver is shut down only after the monitoring thread has ended or been aborted,
            // so no read is running against it.
            DriverInterface.Shutdown();
            _log.RStd?.Std("leave", Name);
        }
    }
}
