/*
 * Keeps a background thread that refreshes monitoring values once per cycle while the driver is
 * open. Each cycle the thread collects the wanted entries from the server, reads them through
 * ReadParameters and writes the values back. Other operations raise a shared suspension count
 * through SuspendUpdate and ResumeUpdate, and the thread does nothing while that count is above
 * zero. Setting ImmediateUpdateEvent ends the wait early. The thread exits once IsOpen is false,
 * which Close sets before calling StopMonitoring.
 */
using System;
using System.Threading;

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
        /// StartMonitoring creates this thread and StopMonitoring joins it. It stays null until the
        /// first StartMonitoring call.
        /// </summary>
        private Thread MonitoringUpdateThread { get; set; }

        // can be used to trigger immediate update out of cycle, for instance after write
        public AutoResetEvent ImmediateUpdateEvent { get; }

        private void SuspendUpdate()
        {
            // Interlocked is used because caller threads change the count while the monitoring
            // thread reads it.
            var count = Interlocked.Increment(ref _updateSuspensionCount);
            _log.RNeop?.Neop("enter/leave", count, Log.Master.Mask(CAT_CONNECTION));
        }

        private void ResumeUpdate()
        {
            var count = Interlocked.Decrement(ref _updateSuspensionCount);
            _log.RNeop?.Neop("enter/leave", count, Log.Master.Mask(CAT_CONNECTION));
        }

        private void StartMonitoring()
        {
            // The cycle comes from the driver's MonitoringReadCycle in milliseconds and replaces
            // the 200 ms default.
            MonitoringRefreshCycle = TimeSpan.FromMilliseconds((int)DriverInterface.MonitoringReadCycle);
            // As a background thread it does not keep the process alive. BelowNormal priority lets
            // request threads take precedence.
            MonitoringUpdateThread = new (UpdateMonitoringValues)
            {
                Name = "Update_" + Name,
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
            };

            MonitoringUpdateThread.Start();
            _log.ROn?.On("started monitor thread", Name, MonitoringUpdateThread.ManagedThreadId, DriverInterface.MonitoringReadCycle);
        }

        private void StopMonitoring()
        {
            // The wait is twice the cycle, so with 200 ms Join gives up after 400 ms. That allows
            // for one full read plus one wait before the thread is forced to stop.
            if (MonitoringUpdateThread.Join((int)MonitoringRefreshCycle.TotalMilliseconds * 2) == false)
            {
                MonitoringUpdateThread.Abort();
            }
        }

        private void UpdateMonitoringValues()
        {
            _log.RStd?.Std("enter thread", (int)MonitoringRefreshCycle.TotalMilliseconds, IsOpen);
            var nextUpdateTime = DateTime.Now;

            while (IsOpen)
            {
                // While suspended, the thread sleeps a whole cycle and checks again. It does not
                // move nextUpdateTime, because that is computed afresh before the next read.
                if (_updateSuspensionCount > 0)
                {
                    _log.RNeop?.Neop("suspended", _updateSuspensionCount, MonitoringRefreshCycle.TotalMilliseconds.ToString("N0"), Log.Master.Mask(CAT_CONNECTION));
                    System.Threading.Thread.Sleep(MonitoringRefreshCycle);
                    continue;
                }

                // IsOpen is checked again because Close may have run during the sleep or the last
                // wait.
                if (IsOpen)
                {
                    // The deadline is set before the read, so the read time counts against the
                    // cycle. With 200 ms, a read of 150 ms leaves a 50 ms wait.
                    nextUpdateTime = DateTime.Now + MonitoringRefreshCycle;
                    _log.RDbg?.Dbg("MonitorTiming: timeout", nextUpdateTime.ToString("ss.fff"), MonitoringRefreshCycle.TotalMilliseconds.ToString("N0"));
                    var updateData = new MonitoringData(_log);
                    // Any exception from collecting, reading or updating is logged and swallowed,
                    // so one failed cycle does not end the thread.
                    try
                    {
                        _log.RNeop?.Neop(Thread.CurrentThread.Name);
                        updateData.CollectMonitoringEntries(this, this.Server);                        
                        if (updateData.HasReadRequests)
                        {
                            var res = ReadParameters(updateData.ReadRequests);
                            updateData.UpdateMonitoringEntries(res, DateTime.Now, Server);
                        }
                    }
                    catch (Exception e)
                    {
                        _log.ROn?.Catch("continue", e.ToString());
                    }
                }

                // After a close request the wait is skipped, so the loop reaches its IsOpen test
                // at once and StopMonitoring's Join can finish.
                if (_closeRequested == false)
                {
                    // If the read overran, for example 250 ms against a 200 ms cycle, waitTime is
                    // -50. That case is logged as a cycle violation and waited with a 0 ms
                    // timeout.
                    var waitTime = (nextUpdateTime - DateTime.Now).TotalMilliseconds;
                    if (waitTime >= 0)
                    {
                        _log.RStd?.Std("wait", waitTime.ToString("N0"), MonitoringRefreshCycle.TotalMilliseconds.ToString("N0"));
                    }
                    else
                    {
                        _log.ROn?.Warn("cycle violated", waitTime.ToString("N0"), MonitoringRefreshCycle.TotalMilliseconds.ToString("N0"));
                    }

                    _log.RSync?.Sync(SyncSteps.SubEvWait, nameof(ImmediateUpdateEvent), ImmediateUpdateEvent.GetHashCode(), waitTime);
                    // AutoResetEvent resets itself when a wait returns, so one Set triggers
                    // exactly one early cycle. A Set made during a read makes the next wait return
                    // at once.
                    if (ImmediateUpdateEvent.WaitOne(waitTime > 0 ? (int)waitTime : 0))
                    {
                        _log.RSync?.Sync(SyncSteps.SubEvSig, nameof(ImmediateUpdateEvent), ImmediateUpdateEvent.GetHashCode(), waitTime);
                        _log.RStd?.Std("doesn't wait, got ImmediateUpdateEvent", Log.Master.Mask(CAT_CONNECTION));
                        // leave waiting state on signalled event,
                        // don't wait for update cycle
                    }
                }
            }

            _log.RStd?.Std("leave", Log.Master.Mask(CAT_CONNECTION));
        }
    }
}
