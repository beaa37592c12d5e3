/*
 * Implements a USB driver that finds WinUSB devices under a fixed list of device interface GUIDs
 * and manages one link object per connection string. Initialize must run first, because Scan and
 * Connect both return ErrNotInit until it has set Initialized. Scan opens each enumerated device
 * only long enough to read its descriptor and builds identifiers of the form "<guid>_<serial>".
 * Connect is meant to take one of those identifiers. It shares link bookkeeping (LinkManagement,
 * ConnectionCnt) with the base class, so repeated connects to the same identifier reuse one
 * LinkUsbHash.
 */
using System;
using System.Collections.Generic;
using Soltano.Driver.Common;
using Soltano.Driver.Common.Gci;
using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;
using MadWizard.WinUSBNet;

namespace Soltano.Driver.UsbHash
{
    public class DriverUsbHash : DriverCommon
    {
        private const string LocalName = "EASY USB";
        private const string ChannelGuid = "{BEFE7F49-8639-4348-9156-5BD41CA3ED25}";
        private const int MonitoringRefreshCycleDefault = 200;

        /// <summary>
        /// Scan walks these interface GUIDs in order. Only the entry at index 0 has its devices
        /// filtered by manufacturer, so reordering the list changes which devices are accepted.
        /// </summary>
        private readonly IReadOnlyList<string> usbGuidList = new List<string>
        {
            "{40EEA1EB-EF67-4D6A-AB0B-8BB588598704}",
            "{5261c465-171d-4943-909a-d71680585127}",
        };

        public DriverUsbHash()
        {
            Name = LocalName;
            Id = ChannelGuid;
            LogMask = LogCat.Driver | LogCat.Connection;
        }

        /// <summary>
        /// A second call returns a success result without re-running InitializeCommon, so the
        /// configuration file and monitoring cycle are loaded only once.
        /// </summary>
        public override DriverResult Initialize()
        {
            Log.RStd?.Std("enter", LogMask, LogCat.Enter);
            if (Initialized)
            {
                Log.ROn?.Error("leave, driver already initialized", Name, LogMask, LogCat.Enter);
                return new DriverResult();
            }
            InitializeCommon("Soltano.Driver.UsbHash.xml", MonitoringRefreshCycleDefault);
            Initialized = true;
            Log.RStd?.Std("leave", LogCat.Enter);
            return new DriverResult();
        }

        /// <summary>
        /// Version strings always go into the log header list. They are also written to the driver
        /// log only when Log.OnReleased is set, and the logger's own binaries are added only if a
        /// separate driver log was created.
        /// </summary>
        protected override void Binaries()
        {
            if (Log.OnReleased)
            {
                Log.On(SoltanoDriverUsbHashInfo.Version(), LogMask);
                Log.On(SoltanoDriverCommonInfo.Version(), LogMask);
                Log.On(Driver.Contracts.SoltanoDriverContractsInfo.Version(), LogMask);
                Log.On(Driver.Common.Gci.SoltanoDriverCommonGciInfo.Version(), LogMask);
                Log.On(Protocol.Gci.SoltanoProtocolGciInfo.Version(), LogMask);
                Log.On(ErrorCodes.SoltanoErrorCodesInfo.Version(), LogMask);
                Log.On(Service.Contracts.SoltanoServiceContractsInfo.Version(), LogMask);
            }
            LogSvc.LogHeaderBinaryList("add", Name, SoltanoDriverUsbHashInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, SoltanoDriverCommonInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, SoltanoDriverCommonGciInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, Driver.Contracts.SoltanoDriverContractsInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, Protocol.Gci.SoltanoProtocolGciInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, ErrorCodes.SoltanoErrorCodesInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, Service.Contracts.SoltanoServiceContractsInfo.Version());
            if (SeparateDriverLogCreated)
            {
                LogLoggerBinaryVersions();
            }
        }

        /// <summary>
        /// Returns either an ErrComm result or the list of device identifiers. The result is
        /// ErrComm when no device is accepted or when enumeration raises a USBException. A failure
        /// to open one device only skips that device.
        /// </summary>
        public override DrvScanResult Scan(string configData)
        {
            Log.RStd?.Std("enter", configData, LogMask, LogCat.Enter);
            if (!Initialized)
            {
                Log.ROn?.Abort("driver not initialized", Name, ErrorCodes.SoltanoErrorCodes.ErrNotInit, LogMask, LogCat.Enter);
                return new DrvScanResult(ErrorCodes.SoltanoErrorCodes.ErrNotInit);
            }
            var foundDevices = new List<string>();
            try
            {
                foreach (var guid in usbGuidList)
                {
                    var deviceInfos = USBDevice.GetDevices(guid);
                    Log.RNeop?.Neop($"Number of devices for GUID {guid}: {deviceInfos.Length}", LogMask);
                    if (deviceInfos.Length != 0)
                    {
                        foreach (var deviceInfo in deviceInfos)
                        {
                            USBDevice myDevice;
                            try
                            {
                                // Opening may fail for a single device, for example one held by
                                // another process; it is logged and the loop moves on to the next
                                // device.
                                myDevice = new USBDevice(deviceInfo);
                            }
                            catch (USBException e)
                            {
                                Log.ROn?.Error("Error for device", guid, deviceInfo.DevicePath, e.ToString(), ErrorCodes.SoltanoErrorCodes.ErrComm, LogMask);
                                continue;
                            }
                            var desc = myDevice.Descriptor;
                            // Devices under the first GUID are kept only when the descriptor
                            // exists and its manufacturer matches exactly; the comparison is
                            // case-sensitive. Anything else is disposed and skipped.
                            if (guid.Equals(usbGuidList[0]))
                            {
                                if ((desc == null) || desc.Manufacturer != "Lanrovel")
                                {
                                    Log.ROn?.Warn("Found non-Lanrovel WinUSB device. Device skipped.", desc?.Manufacturer, 3722515969u, LogMask, LogCat.Enter);
                                    myDevice.Dispose();
                                    continue;
                                }
                            }
                            // The identifier appends the serial number, or "0" when the descriptor
                            // or serial is missing. Two devices without serials under one GUID
                            // therefore both yield "<guid>_0", and the list may hold duplicates.
                            if (desc?.SerialNumber != null)
                            {
                                foundDevices.Add(guid + "_" + desc.SerialNumber);
                            }
                            else
                            {
                                foundDevices.Add(guid + "_0");
                            }
                            // The device is opened only to read its descriptor, so it is released
                            // before the next one is examined.
                            myDevice.Dispose();
                        }
                    }
                }
                if (foundDevices.Count == 0)
                {
                    Log.ROn?.Abort("No device found", ErrorCodes.SoltanoErrorCodes.ErrComm, LogMask);
                    return new DrvScanResult(ErrorCodes.SoltanoErrorCodes.ErrComm);
                }
            }
            catch (USBException e)
            {
                Log.ROn?.Error("No device", e.ToString(), ErrorCodes.SoltanoErrorCodes.ErrComm, LogMask);
                return new DrvScanResult(ErrorCodes.SoltanoErrorCodes.ErrComm);
            }
            Log.RStd?.Std("leave", foundDevices.Count, LogMask, LogCat.Enter);
            return new DrvScanResult(foundDevices);
        }

        /// <summary>
        /// The connection string is the key in LinkManagement, typically an identifier returned by
        /// Scan.
        /// </summary>
        public override DriverResult Connect(string connection, string configData = "")
        {
            Log.RNeop?.Neop("enter", connection, ConnectionCnt, LogMask, LogCat.Enter);
            if (!Initialized)
            {
                Log.ROn?.Abort("driver not initialized", Name, ErrorCodes.SoltanoErrorCodes.ErrNotInit, LogMask, LogCat.Enter);
                return new DriverResult(ErrorCodes.SoltanoErrorCodes.ErrNotInit);
            }
            // An existing link is shared. Only its reference count rises, and ConnectionCnt is
            // left alone, so ConnectionCnt counts distinct links rather than callers.
            if (IsConnectionInLinkManagement(connection))
            {
                IncreaseConnectionsReferenceCnt(connection);
                Log.RStd?.Std("leave, already connected", connection, ConnectionCnt, LinkManagement[connection].ReferenceCnt, LogMask, LogCat.Enter);
                return new DriverResult();
            }
            var link = new LinkUsbHash(this, connection, ConfigData, Log);
            var res = link.Connect();
            if (res.Failed)
            {
                Log.ROn?.Abort("connect failed, disconnect", connection, res.ErrorCode, LogMask, LogCat.Enter);
                // Disconnect is called even after a failed Connect so the link can release
                // whatever it acquired. The failure result is returned unchanged and nothing is
                // registered.
                link.Disconnect();
                return res;
            }
            // Registration and the count increment happen only after a successful connect, so
            // LinkManagement never holds a link whose Connect failed.
            AddConnectionToLinkManagement(connection, link);
            ConnectionCnt++;
            Log.RStd?.Std("leave", connection, ConnectionCnt, link.ReferenceCnt, LogMask, LogCat.Enter);
            return new DriverResult();
        }

        /// <summary>
        /// Defaults are stored as strings and used for any key the configuration does not supply.
        /// MonitoringRefreshCycle here matches MonitoringRefreshCycleDefault passed to
        /// InitializeCommon.
        /// </summary>
        protected override void DefaultConfig()
        {
            InsertDefaultConfigItem("TxTimeout", "1000");
            InsertDefaultConfigItem("RxTimeout", "1000");
            InsertDefaultConfigItem("RxTimeoutGCI", "10000");
            InsertDefaultConfigItem("BlacklistCycle", "5000");
            InsertDefaultConfigItem("DisconnectTimeout", "2000");
            InsertDefaultConfigItem("MonitoringRefreshCycle", "200");
            InsertDefaultConfigItem("UseGciKeepAlive", "1");
            InsertDefaultConfigItem("GciKeepAliveCycle", "5000");
        }
    }
}
