/*
 * Wraps the driver calls for scanning, device configuration, connecting and disconnecting, and
 * turns each driver result into a service result. Every call first checks IsOpen, then asks
 * DriverInterface, then logs success or failure. Scan, ScanExtended and ConfigureDevice pause the
 * monitoring thread through SuspendUpdate and ResumeUpdate for the length of the driver call.
 * Connect and Disconnect call the driver without that pause.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;

namespace Soltano.Service.Worker
{
    using static DrvError;

    public partial class Driver
    {
        public ScanResult Scan(string configData)
        {
            // The enter and leave logging only runs when RNeop is non-null, so each log call costs
            // nothing when that logger is absent.
            _log.RNeop?.Neop("enter", Name, configData);
            // SuspendUpdate comes before the try and ResumeUpdate sits in the finally, so the
            // count stays balanced on the early return and when the driver throws. While the count
            // is above zero, the monitoring loop skips its reads.
            SuspendUpdate();
            DrvScanResult res;
            try
            {
                if (IsOpen == false)
                {
                    _log.ROn?.Abort("channel not open", Name, E_SOLTANO_NOT_OPEN);
                    // The finally block still runs on this return, so monitoring resumes even when
                    // the channel is closed.
                    return new(new Error(E_SOLTANO_NOT_OPEN, (uint)FormatDescription.Decimal));
                }

                res = DriverInterface.Scan(configData);
            }
            finally
            {
                ResumeUpdate();
            }

            // The conversion and the logging happen after monitoring has resumed, so only the
            // driver call itself keeps monitoring paused.
            var logRes = ScanResult.FromDriverResult(res);
            if (logRes.Success)
            {
                // Checking NeopReleased first avoids walking AvailableConnections at all when this
                // log level is off. When it is on, the sequence is walked once for the
                // per-connection lines and once more by Count().
                if (_log.NeopReleased)
                {
                    foreach (var result in logRes.AvailableConnections)
                    {
                        _log.Neop("found", Name, result);
                    }
                    _log.Neop("leave", Name, logRes.AvailableConnections.Count(), logRes.Error.ErrorCode);
                }
            }
            else
            {
                _log.RNeop?.Neop("ABORT: nothing found", Name, logRes.Error.ErrorCode);
            }

            return logRes;
        }

        public ScanResultExtended ScanExtended(string configData)
        {
            _log.RNeop?.Neop("enter", Name, configData);
            SuspendUpdate();
            DrvScanResultExtended res;
            try
            {
                if (IsOpen == false)
                {
                    _log.ROn?.Abort("channel not open", Name, E_SOLTANO_NOT_OPEN);
                    return new(new Error(E_SOLTANO_NOT_OPEN, (uint)FormatDescription.Decimal));
                }

                res = DriverInterface.ScanExtended(configData);
            }
            finally
            {
                ResumeUpdate();
            }

            // ScanExtended converts through the ScanResultExtended constructor, while Scan uses
            // the ScanResult.FromDriverResult factory.
            var logRes = new ScanResultExtended(res);

            if (logRes.Success)
            {
                _log.RNeop?.Neop("leave", Name, logRes.Entries.Count(), logRes.Error.ErrorCode);
            }
            else
            {
                _log.RNeop?.Neop("ABORT: nothing found", Name, logRes.Error.ErrorCode);
            }

            return logRes;
        }

        public ServerResult ConfigureDevice(IDictionary<string, object> configData)
        {
            // Only the number of entries is logged on entry. The whole dictionary is logged only
            // when the call fails.
            _log.RNeop?.Neop("enter", Name, configData.Count);
            SuspendUpdate();
            ServerResult res;
            try
            {
                if (IsOpen == false)
                {
                    _log.ROn?.Abort("channel not open", Name, E_SOLTANO_NOT_OPEN);
                    return new ScanResultExtended(new Error(E_SOLTANO_NOT_OPEN, (uint)FormatDescription.Decimal));
                }

                // Because the driver result is wrapped inside the try, a throw from the conversion
                // also passes through the finally before it propagates.
                res = new ServerResult(DriverInterface.ConfigureDevice(configData));
            }
            finally
            {
                ResumeUpdate();
            }

            if (res.Success)
            {
                _log.RNeop?.Neop("leave", Name, res.Error.ErrorCode);
            }
            else
            {
                _log.ROn?.Abort("ABORT", Name, configData, res.Error.ErrorCode);
            }

            return res;
        }

        public ServerResult Connect(string idConnection)
        {
            _log.RNeop?.Neop("enter", Name, idConnection);
            // Unlike the scan and configure calls, this path does not call SuspendUpdate, so
            // monitoring reads can run at the same time as the connect.
            if (IsOpen == false)
            {
                _log.ROn?.Abort("driver not open", Name, idConnection, E_SOLTANO_NOT_OPEN);
                return new ScanResult(new Error(E_SOLTANO_NOT_OPEN, (uint)FormatDescription.Decimal));
            }

            var res = DriverInterface.Connect(idConnection);
            if (res.Success)
            {
                _log.RNeop?.Neop("leave", Name, idConnection, res.ErrorCode);
            }
            else
            {
                _log.ROn?.Abort(Name, idConnection, res.ErrorCode);
            }

            // The log lines read Success and ErrorCode straight from the driver result, before it
            // is converted to the returned ServerResult.
            return ServerResult.FromDriverResult(res);
        }

        public ServerResult Disconnect(string idConnection)
        {
            _log.RNeop?.Neop("enter", Name, idConnection);
            if (IsOpen == false)
            {
                _log.ROn?.Abort("Driver not open", Name, idConnection, E_SOLTANO_NOT_OPEN);
                return new ScanResult(new Error(E_SOLTANO_NOT_OPEN, (uint)FormatDescription.Decimal));
            }

            var res = DriverInterface.Disconnect(idConnection);
            if (res.Success)
            {
                _log.RNeop?.Neop("leave", Name, idConnection, res.ErrorCode);
            }
            else
            {
                _log.ROn?.Abort(Name, idConnection, res.ErrorCode);
            }

            return ServerResult.FromDriverResult(res);
        }

    }
}
