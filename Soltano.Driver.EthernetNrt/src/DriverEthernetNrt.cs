/*
 * Implements an Ethernet device driver on the shared driver base: it discovers devices through the
 * ESDCP discovery protocol, sends device configuration through the same protocol, and opens
 * reference-counted links per connection string. Initialize must run first; it loads
 * configuration, creates the per-connection property cache and sets Initialized, which each public
 * operation checks before doing work. Connect uses that cache to decide whether a new link reads
 * the device MAC, compares the MAC the link found with the cached one, and refreshes or drops
 * cached properties through BufferNrtProperties. Timeouts and scannable device types come from
 * configuration, with the constants here as fallbacks.
 */
using Soltano.Driver.Common.Gci;
using Soltano.ErrorCodes;
using Soltano.Logger.Contracts;
using Soltano.Protocol.Esdcp;
using Soltano.Protocol.Gci;
using Soltano.Protocol.Ip;
using Soltano.Protocol.TcpIp;
using Soltano.Protocol.UdpIp;
using System;
using System.Collections.Generic;
using Soltano.Driver.Common;
using Soltano.Driver.Contracts;
using Soltano.Service.Contracts;

namespace Soltano.Driver.EthernetNrt
{
    public class DriverEthernetNrt : DriverCommon
    {
        private const string LocalName = "EASY TCP/IP";
        private const string ChannelGuid = "{4E5C5AE5-363F-48A2-8EBB-C0B12BE286BA}";
        private const int MonitoringRefreshCycleDefault = 200;
        /// <summary>
        /// Cache of device properties keyed by the exact connection string; filled by
        /// BufferNrtProperties and read and updated in Connect.
        /// </summary>
        private Dictionary<string, EthernetNrtProperties> _nrtProperties;
        /// <summary>
        /// Only this value turns on the MAC comparison in Connect; any other configured value
        /// leaves cached properties unchecked.
        /// </summary>
        private const int VerifyGciPropertiesByMacDefault = 1;
        private const int ScanTimeoutDefault = 3000;
        private const int EsdcpConfigureTimeoutDefault = 3000;

        #region public / private fields

        public int VerifyGciPropertiesByMac = VerifyGciPropertiesByMacDefault;

        /// <summary>
        /// Baseline device types; GetScannableTypes appends any of these missing from the
        /// configured list, so configuration can add types but cannot remove these.
        /// </summary>
        private readonly List<string> _scanableTypesDefault = new List<string> { "E94", "E84", "E70", "IOFW5", "E90", "IOFW9", "I95", "IOFW6" };

        #endregion

        public DriverEthernetNrt()
        {
            Name = LocalName;
            Id = ChannelGuid;
            LogMask = LogCat.driverEthernetNrt;
        }

        public override DriverResult Initialize()
        {
            Log?.Std();
            // already initialized
            if (Initialized)
            {
                Log?.Err("driver already initialized", Name);
                // A repeated call is logged as an error but still returns a successful result,
                // leaving the existing state untouched.
                return new DriverResult();
            }

            InitializeCommon(@"Soltano.Driver.Ethernet.xml", MonitoringRefreshCycleDefault);

            uint ipCnt;
            IpHelper.FindIpAddresses(out ipCnt, Log, LogMask);
            if (ipCnt != 0)
            {
                Log?.Abort("no address");
                return new DriverResult(SoltanoErrorCodesErc.ECE_DRV_NO_IP_ADDRESS_FOUND);
            }

            // Read after InitializeCommon so ConfigData is loaded; 1 is passed as the fallback,
            // while DefaultConfig registers "0" for the same key.
            VerifyGciPropertiesByMac =
                (int)DriverHelper.GetConfigValue(ConfigData, ESDCSTR.VERIFY_BY_MAC, VerifyGciPropertiesByMacDefault,
                typeof(int), Log, LogMask);

            // Created only here, which is why Connect depends on its Initialized check before
            // touching the cache.
            _nrtProperties = new Dictionary<string, EthernetNrtProperties>();

            Initialized = true;

            Log?.Std();
            return new DriverResult();
        }

        public override DrvScanResult Scan(string configData)
        {
            Log?.Std('[' + configData + ']');
            if (!Initialized)
            {
                Log?.Abort("driver not initialized");
                return new DrvScanResult(SoltanoErrorCodesErc.ECE_DRV_NOT_INITIALIZED);
            }

            var esdcp = new Esdcp(Log, LogMask);
            // Timeout comes from SCAN_TIMEOUT with 3000 ms as fallback; the caller's configData is
            // handed to the protocol unchanged.
            var scanResult = esdcp.HandleDiscoverProtocol((int)DriverHelper.GetConfigValue(ConfigData, ESDCSTR.SCAN_TIMEOUT,
                ScanTimeoutDefault, typeof(int), Log, LogMask),
                GetScannableTypes(),
                configData);

            if (scanResult.Failed)
            {
                Log?.Abort(scanResult.ErrorCode);
                return new DrvScanResult(scanResult);
            }

            if (Log.NeopReleased)
            {
                foreach (var ip in scanResult.IpAddresses)
                {
                    Log.Neop("found", ip);
                }
            }

            Log?.Std('[' + scanResult.IpAddresses.Count + ']', scanResult.ErrorCode);
            // Only the IP list is returned; on success the protocol's error code is just logged.
            return new DrvScanResult(scanResult.IpAddresses);
        }

        public override DrvScanResultExtended ScanExtended(string configData)
        {
            Log?.Std('[' + configData + ']');
            if (!Initialized)
            {
                Log?.Abort("driver not initialized");
                return new DrvScanResultExtended(SoltanoErrorCodesErc.ECE_DRV_NOT_INITIALIZED);
            }

            var esdcp = new Esdcp(Log, LogMask);
            var scanResult = esdcp.HandleDiscoverProtocolExtended((int)DriverHelper.GetConfigValue(ConfigData, ESDCSTR.SCAN_TIMEOUT,
                ScanTimeoutDefault, typeof(int), Log, LogMask),
                GetScannableTypes(),
                configData);

            if (scanResult.Failed)
            {
                Log?.Abort(scanResult.ErrorCode);
                // Unlike Scan, the protocol's own result object is returned, on failure as well as
                // on success.
                return scanResult;
            }

            if (Log.NeopReleased)
            {
                foreach (var scanForDevice in scanResult.ScanResultsPerDevice)
                {
                    Log.Neop("found", scanForDevice.Items[SoltanoDriverCommonGciLibCx.MACADDRESS], scanForDevice.Items[NRTCSTR.IP_ADDRESS]);
                }
            }

            Log?.Std('[' + scanResult.ScanResultsPerDevice.Count + ']', scanResult.ErrorCode);
            return scanResult;
        }

        public override DriverResult ConfigureDevice(IDictionary<string, object> configData)
        {
            Log?.Std(configData.Count);
            if (!Initialized)
            {
                Log?.Abort("driver not initialized");
                return new DriverResult(SoltanoErrorCodesErc.ECE_DRV_NOT_INITIALIZED);
            }

            var esdcp = new Esdcp(Log, LogMask);
            // Uses its own ESDCP_CONFIGURE_TIMEOUT setting, falling back to 3000 ms, rather than
            // the scan timeout.
            var scanResult = esdcp.HandleConfigureProtocol((int)DriverHelper.GetConfigValue(ConfigData, ESDCSTR.ESDCP_CONFIGURE_TIMEOUT,
                EsdcpConfigureTimeoutDefault, typeof(int), Log, LogMask), configData);

            if (scanResult.Failed)
            {
                Log?.Abort(scanResult.ErrorCode);
            }
            else
            {
                Log?.Neop();
            }

            return scanResult;
        }

        public override DriverResult Connect(string connection, string configData = "")
        {
            Log?.Neop(connection, ConnectionCnt);
            try
            {
                // not initialized
                if (!Initialized)
                {
                    Log?.Abort("driver not initialized", Name, connection, ConnectionCnt);
                    return new DriverResult(SoltanoErrorCodesErc.ECE_DRV_NOT_INITIALIZED);
                }

                // connection may already be established
                if (IsConnectionInLinkManagement(connection))
                {
                    // An existing link is shared: only its reference count rises, and
                    // ConnectionCnt stays the same because no new link is created.
                    IncreaseConnectionsReferenceCnt(connection);
                    Log?.Std("already connected", connection, ConnectionCnt, LinkManagement[connection].ReferenceCnt);
                    return new DriverResult();
                }

                // Unknown connections read the MAC; a cached entry can switch this off after an
                // earlier ARP failure.
                var readMac = true;
                if (_nrtProperties.ContainsKey(connection))
                {
                    readMac = _nrtProperties[connection].ReadMac;
                    Log?.Neop("stored connection", connection, readMac);
                }

                // create a new link and try to connect using given parameters
                DriverResult result;
                // The constructor reports bad connection parameters through result; the actual
                // connect happens later through link.Connect.
                LinkEthernetNrt link = new LinkEthernetNrt(this, connection, ConfigData, readMac, Log, out result);

                if (result.Failed)
                {
                    Log?.Abort("invalid connection", connection, ConnectionCnt, result.ErrorCode);
                    return result;
                }

                if (_nrtProperties.ContainsKey(connection))
                {
                    // MAC verification runs only when VerifyGciPropertiesByMac is exactly 1;
                    // otherwise cached properties are used as they are.
                    if (VerifyGciPropertiesByMac == VerifyGciPropertiesByMacDefault)
                    {
                        if (readMac)
                        {
                            // Example: the first connect caches properties with ReadMac true; if
                            // ARP fails on a later connect, ReadMac becomes false, the next link
                            // is created with readMac false, and this comparison is skipped from
                            // then on.
                            if (link.ArpFailed)
                            {
                                _nrtProperties[connection].ReadMac = false;
                                Log?.Std("uncertain, disable ARP", connection, link.MacAddr, link.ReferenceCnt);
                            }
                            else
                            {
                                _nrtProperties[connection].ReadMac = true;
                                if (_nrtProperties[connection].Mac.Equals(link.MacAddr))
                                {
                                    Log?.Std("known", connection, link.MacAddr, link.ReferenceCnt);
                                }
                                else
                                {
                                    // The device behind this connection string now reports another
                                    // MAC, so the cache takes the properties the link just read.
                                    Log?.Std("renew", connection, _nrtProperties[connection].Mac, link.MacAddr, link.ReferenceCnt);
                                    BufferNrtProperties(connection, link.EthernetNrtProperties);
                                }
                            }
                        }
                    }
                    else
                    {
                        Log?.Std("known, unchecked", connection, _nrtProperties[connection].Mac, link.MacAddr, link.ReferenceCnt);
                    }

                    // link.Connect may replace the instance through ref, and writing it back keeps
                    // the cache in step with what the link used.
                    var nrtProperties = _nrtProperties[connection];
                    result = link.Connect(ref nrtProperties);
                    _nrtProperties[connection] = nrtProperties;
                }
                else
                {
                    Log?.Std("new", connection, link.MacAddr, link.ReferenceCnt);
                    // For a first connect, properties are buffered before the failure check, so a
                    // failed attempt can still leave a cache entry when the link's properties are
                    // Valid.
                    result = link.Connect();
                    BufferNrtProperties(connection, link.EthernetNrtProperties);
                }

                // connection failed
                if (result.Failed)
                {
                    Log?.Abort("connect failed, disconnect", connection, ConnectionCnt, result.ErrorCode);
                    // Releases the new link before returning, since it has not been added to link
                    // management.
                    link.Disconnect();
                    return result;
                }

                // Only successful links are registered and counted; later Connect calls for the
                // same string take the reference-count path above.
                AddConnectionToLinkManagement(connection, link);
                ConnectionCnt++;
                Log?.Neop(connection, ConnectionCnt, link.ReferenceCnt, 0);
                return new DriverResult();
            }
            catch (Exception ex)
            {
                Log?.Catch("ABORT", ex);
                // Any exception becomes a failed result carrying the exception's HResult and the
                // unknown-exception class, so callers never see a throw from here.
                return new DriverResult(ex.HResult, LanrovelExtErrorClass.ECE_UNKNOWN_EXC);
            }
        }

        #region #####private helpers#####

        /// <summary>
        /// Returns the configured type list, split on commas, plus any baseline types it lacks.
        /// Example: "E94,E84" yields E94, E84, E70, IOFW5, E90, IOFW9, I95, IOFW6. Entries are not
        /// trimmed, so " E84" is kept and "E84" is appended as well.
        /// </summary>
        private IEnumerable<string> GetScannableTypes()
        {
            var scanableTypesOverride = new List<string>(((string)DriverHelper.GetConfigValue(ConfigData,
                ESDCSTR.SCANABLE_TYPES, string.Join(",", _scanableTypesDefault), typeof(string), Log, LogMask)).Split(','));

            foreach (var scanableType in _scanableTypesDefault)
            {
                if (!scanableTypesOverride.Contains(scanableType))
                {
                    scanableTypesOverride.Add(scanableType);
                }
            }

            return scanableTypesOverride;
        }

        #region measurement

        /// <summary>
        /// Logs the versions of the component assemblies to the driver log only when that level is
        /// enabled, but always adds them to the service's binary header list.
        /// </summary>
        protected override void Binaries()
        {
            if (Log.OnReleased)
            {
                Log.On(SoltanoDriverEthernetInfo.Version(), LogMask);
                Log.On(SoltanoDriverCommonInfo.Version(), LogMask);
                Log.On(SoltanoDriverContractsInfo.Version(), LogMask);
                Log.On(SoltanoDriverCommonGciInfo.Version(), LogMask);

                Log.On(SoltanoProtocolIpInfo.Version(), LogMask);
                Log.On(SoltanoProtocolTcpIpInfo.Version(), LogMask);
                Log.On(SoltanoProtocolUdpIpInfo.Version(), LogMask);
                Log.On(SoltanoProtocolEsdcpInfo.Version(), LogMask);
                Log.On(SoltanoProtocolGciInfo.Version(), LogMask);
                Log.On(SoltanoErrorCodesInfo.Version(), LogMask);
                Log.On(SoltanoServiceContractsInfo.Version(), LogMask);
            }

            LogSvc.LogHeaderBinaryList("add", Name, SoltanoDriverEthernetInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, SoltanoDriverCommonInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, SoltanoDriverCommonGciInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, SoltanoDriverContractsInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, SoltanoProtocolIpInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, SoltanoProtocolTcpIpInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, SoltanoProtocolUdpIpInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, SoltanoProtocolEsdcpInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, SoltanoProtocolGciInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, SoltanoErrorCodesInfo.Version());
            LogSvc.LogHeaderBinaryList("add", Name, SoltanoServiceContractsInfo.Version());

            // Logger binary versions are written only when this driver has its own log file.
            if (SeparateDriverLogCreated)
            {
                LogLoggerBinaryVersions();
            }
        }

        /// <summary>
        /// Keeps the cache in step with a link's properties: Valid properties are added or replace
        /// a differing entry, and invalid ones remove any existing entry.
        /// </summary>
        private void BufferNrtProperties(string connection, EthernetNrtProperties nrtProps)
        {
            Log.Neop(connection, _nrtProperties.Count);
            try
            {
                if (nrtProps.Valid)
                {
                    // The full cache listing is built only when that log level is enabled,
                    // avoiding a loop over all entries otherwise.
                    if (Log.NeopReleased)
                    {
                        foreach (var conn in _nrtProperties.Keys)
                        {
                            Log.Neop("list", connection, conn, _nrtProperties[conn].Mac, _nrtProperties[conn].SegmSize,
                                _nrtProperties[conn].SuppSvc.ToString());
                        }
                    }

                    if (!_nrtProperties.ContainsKey(connection))
                    {
                        Log.Neop("new", connection, nrtProps.Mac, nrtProps.SegmSize, nrtProps.SuppSvc.ToString());
                        _nrtProperties.Add(connection, nrtProps);
                    }
                    else
                    {
                        Log.Neop("known", connection);
                        // Replacement happens only when Equals reports a difference, so identical
                        // properties leave the stored instance in place.
                        if (_nrtProperties[connection].Equals(nrtProps))
                        {
                            Log.Neop("no change", connection, nrtProps.Mac, nrtProps.SegmSize, nrtProps.SuppSvc.ToString());
                        }
                        else
                        {
                            Log.Neop("changed", connection, _nrtProperties[connection].Mac, nrtProps.Mac, _nrtProperties[connection].SegmSize,
                                nrtProps.SegmSize, _nrtProperties[connection].SuppSvc.ToString(), nrtProps.SuppSvc.ToString());
                            _nrtProperties[connection] = nrtProps;
                        }
                    }
                }
                else
                {
                    // Invalid properties mean nothing usable is known for this connection, so the
                    // stale entry is dropped and the next Connect reads the MAC again.
                    if (_nrtProperties.ContainsKey(connection))
                    {
                        Log.Neop("remove", connection);
                        _nrtProperties.Remove(connection);
                    }
                }

                Log.Neop(connection, _nrtProperties.Count);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so Connect carries on with whatever state
                // the cache reached.
                Log?.Catch("ABORT", ex);
            }
        }

        #endregion

        /// <summary>
        /// Registers the driver's default configuration values. The SCANABLE_TYPES default omits
        /// IOFW6, but GetScannableTypes still appends it from the baseline list.
        /// </summary>
        protected override void DefaultConfig()
        {
            InsertDefaultConfigItem(ESDCSTR.VERIFY_BY_MAC, "0");
            InsertDefaultConfigItem(ESDCSTR.TX_TIMEOUT, "1000");            // in ms
            InsertDefaultConfigItem(ESDCSTR.RX_TIMEOUT, "1000");            // in ms
            InsertDefaultConfigItem(ESDCSTR.RX_TIMEOUT_GCI, "10000");       // in ms
            InsertDefaultConfigItem(ESDCSTR.BLACKLISTCYCLE, "5000");        // in ms
            InsertDefaultConfigItem(ESDCSTR.CONNECT_TIMEOUT, "2000");       // in ms
            InsertDefaultConfigItem(ESDCSTR.DISCONNECT_TIMEOUT, "2000");    // in ms
            InsertDefaultConfigItem(ESDCSTR.SCAN_TIMEOUT, ScanTimeoutDefault.ToString());    // in ms
            InsertDefaultConfigItem(ESDCSTR.SCANABLE_TYPES, "E94,E84,E70,E90,IOFW5,IOFW9,I95");
            InsertDefaultConfigItem(ESDCSTR.ESDCP_CONFIGURE_TIMEOUT, EsdcpConfigureTimeoutDefault.ToString());
            InsertDefaultConfigItem(ESDCSTR.MONITORING_REFRESH_CYCLE, MonitoringRefreshCycleDefault.ToString());
            InsertDefaultConfigItem(ESDCSTR.USE_GCI_KEEP_ALIVE, "1");
            InsertDefaultConfigItem(ESDCSTR.GCI_KEEP_ALIVE_CYCLE, "5000");
            InsertDefaultConfigItem("PerDeviceRWThreadTimeout", "10000");
        }

        #endregion
    }
}
