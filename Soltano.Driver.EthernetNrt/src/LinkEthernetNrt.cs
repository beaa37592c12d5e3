/*
 * Drives one TCP link to a device on the non-real-time Ethernet port, running the GCI session
 * inherited from LinkUsingGci over a ProtocolTcpIp connection. The constructor resolves address,
 * port and id, optionally reads the MAC by ARP and loads the connect timeout. Either Connect
 * overload then opens the bus, marks the link Connected, opens GCI and publishes
 * EthernetNrtProperties. Transmit and receive share _txTime so each response logs the time since
 * its request, and Disconnect and Dispose close GCI before the bus beneath it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using Soltano.Driver.Common;
using Soltano.Driver.Common.Gci;
using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;
using Soltano.Protocol.TcpIp;
using static Soltano.Protocol.Ip.IpHelper;

namespace Soltano.Driver.EthernetNrt
{
    /// <summary>
    /// Adds a connect that takes segment size, services and device info from properties already
    /// known for the device.
    /// </summary>
    internal interface ILinkEthernetNrt : ILinkCommon
    {
        DriverResult Connect(ref EthernetNrtProperties nrtProperties);
        PhysicalAddress MacAddr { get; }
    }

    public class LinkEthernetNrt : LinkUsingGci, ILinkEthernetNrt
    {
        private readonly IPAddress _ipAddress;
        private readonly int _port;
        private ProtocolTcpIp _tcpIp;

        public EthernetNrtProperties EthernetNrtProperties;
        public PhysicalAddress MacAddr { get; }

        private DateTime _txTime;

        private const int CPortNrtEthernet = 9410;

        private const int ConnectTimeoutDefault = 2000; // ms
        private const int ConnectTimeoutFactor = 2;
        private int _connectTimeout;

        public LinkEthernetNrt(
            DriverCommon driverParent,
            string connection,
            Dictionary<string, string> configData,
            bool readMac,
            ISoltanoLog log,
            out DriverResult res)
            : base(driverParent, configData, log, LogCat.EthernetNrt)
        {
            Log.RNeop?.Neop(MId.create, connection, LogMask);
            // The default port applies unless the connection string carries its own, since the
            // helper receives the port by ref.
            _port = CPortNrtEthernet;
            string id = null;
            res = GetIpAndPortAndSetId(connection, out _ipAddress, ref _port, out id, Log, LogMask);
            Id = id;
            // The MAC is read only when the driver flag equals 1 and the caller asks for it;
            // otherwise MacAddr holds the invalid-ARP marker and ArpFailed keeps its initial true.
            if (((DriverEthernetNrt)DriverParent).VerifyGciPropertiesByMac == 1 && readMac)
            {
                MacAddr = ReadMacAddr(_ipAddress, Log, LogMask);
                ArpFailed = Equals(MacAddr, InvalidMacAddressFromArp);
            }
            else
            {
                MacAddr = InvalidMacAddressFromArp;
            }

            // Connect timeout in milliseconds from configuration, 2000 when absent; ConnectBus may
            // shorten or lengthen it after the first connect.
            int connectTimeout = (int)DriverHelper.GetConfigValue(ConfigData, "ConnectTimeout", ConnectTimeoutDefault,
                typeof(int), Log, LogMask);
            _connectTimeout = connectTimeout;
            Log.RNeop?.Neop(MId.leave, ArpFailed, LogMask);
        }

        /// <summary>
        /// Stays true unless an ARP read returned a MAC other than the invalid marker; while true,
        /// Connect(ref) leaves EthernetNrtProperties unchanged.
        /// </summary>
        public bool ArpFailed = true;
        /// <summary>
        /// True until the first successful bus connect, which is the only one whose duration resets
        /// the timeout.
        /// </summary>
        private bool _initialConnect = true;

        public override DriverResult Disconnect()
        {
            Log.RNeop?.Neop(MId.enter, Id, LogMask);

            if (!Connected)
            {
                Log.RNeop?.Neop("leave, nothing to do", Id, Connected, LogMask);
                return new DriverResult();
            }

            // GCI is closed before the bus it runs over is torn down; Connect clears this flag
            // again.
            DisconnectPending = true;
            DisconnectGci();
            DriverResult res = DisconnectBus();
            Connected = false;
            Log.RNeop?.Neop(MId.leave, Id, res.ErrorCode, LogMask);
            return res;
        }

        public override DriverResult Connect()
        {
            Log.RNeop?.Neop(MId.enter, Id, LogMask);
            DisconnectPending = false;
            DriverResult res = ConnectBus();
            if (res.Failed)
            {
                // An empty property set has MAC None, so Valid turns false after any failed
                // connect.
                EthernetNrtProperties = new EthernetNrtProperties();
                Log.ROn?.Abort("bus connect failed", Id, res.ErrorCode, LogMask);
                return res;
            }

            Connected = true;
            res = ConnectGci();
            if (res.Failed)
            {
                EthernetNrtProperties = new EthernetNrtProperties();
                Log.ROn?.Abort("GCI connect failed", Id, res.ErrorCode, LogMask);
                return res;
            }

            // The device type is queried over the open GCI session, the GCI properties are derived
            // from it for TCP, and both are combined with the MAC.
            GetDeviceType();
            SetGciPropertiesByDeviceInfo(DeviceInfo, ConnectionType.Tcp);
            EthernetNrtProperties = new EthernetNrtProperties(MacAddr, GciProperties, DeviceInfo);
            Log.RNeop?.Neop(MId.leave, Id, DeviceInfo.DeviceType, DeviceInfo.Version, res.ErrorCode, LogMask);
            return res;
        }

        public override RxFrameRes ReceiveRespFrame(uint bufferSize, int timeout)
        {
            Log.RNeop?.Neop(MId.enter, Id, timeout, LogMask);
            RxFrameRes res;
            // The receive result is also kept as PendingError.
            PendingError = res = _tcpIp.ReceiveFrame(bufferSize, timeout);
            // Time since the last transmit: a response arriving 40 ms after the request is logged
            // as "40".
            var elapsed = DateTime.UtcNow - _txTime;
            Log.RStd?.Std(MId.leave, Id, elapsed.TotalMilliseconds.ToString("N0", CultureInfo.InvariantCulture), res, LogMask, LogCat.MeasureTimes);
            return res;
        }

        public override TxFrameRes TransmitRqstFrame(byte[] data, int timeout)
        {
            Log.RNeop?.Neop(MId.enter, Id, data.Length, timeout, LogMask);
            TxFrameRes res = _tcpIp.TransmitFrame(data, timeout);
            // Taken after the send returns, so the logged time excludes the send itself.
            _txTime = DateTime.UtcNow;
            // TxEvent is signalled only for a successful send while GCI keep-alive is in use.
            if (res.Success && UseGciKeepAlive)
            {
                Log.RSync?.Sync(SyncSteps.SetEvent, "_txEvent", TxEvent.GetHashCode());
                TxEvent.Set();
            }

            Log.RStd?.Std("leave TX", Id, res.ErrorCode, LogMask, LogCat.MeasureTimes);

            return res;
        }

        /// <summary>
        /// Unlike Connect(), skips querying the device and opens GCI with the caller's segment size
        /// and services; nrtProperties itself is never reassigned.
        /// </summary>
        public DriverResult Connect(ref EthernetNrtProperties nrtProperties)
        {
            Log.RStd?.Std(MId.enter, Id, nrtProperties.Mac, nrtProperties.SegmSize, nrtProperties.SuppSvc.ToString(), LogMask);
            DisconnectPending = false;
            DriverResult res = ConnectBus();
            if (res.Failed)
            {
                EthernetNrtProperties = new EthernetNrtProperties();
                Log.ROn?.Abort("bus connect failed", Id, res.ErrorCode, LogMask);
                return res;
            }

            // as in Connect(): the frames of the open bus are taken only while Connected
            Connected = true;
            res = ConnectGci(nrtProperties.SegmSize, nrtProperties.SuppSvc);
            if (res.Failed)
            {
                EthernetNrtProperties = new EthernetNrtProperties();
                Log.ROn?.Abort("GCI connect failed", Id, res.ErrorCode, LogMask);
                return res;
            }

            if (!ArpFailed)
            {
                EthernetNrtProperties = new EthernetNrtProperties(MacAddr, GciProperties, nrtProperties.DeviceInfo);
            }

            // DeviceInfo is taken from the caller even when ARP failed.
            DeviceInfo = nrtProperties.DeviceInfo;
            PendingError = new DriverResult();
            Log.RNeop?.Neop(MId.leave, Id, DeviceInfo.DeviceType, DeviceInfo.Version, res.ErrorCode, LogMask);
            return res;
        }


        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false nothing is released.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeGci();
                DisconnectBus();
            }
        }

        protected override DriverResult ConnectBus()
        {
            Log.RNeop?.Neop(MId.enter, Id, _initialConnect, _connectTimeout, LogMask);
            // A new ProtocolTcpIp is built on every call; DisconnectBus discards it.
            _tcpIp = new ProtocolTcpIp(_ipAddress, _port, this, ConfigData, Log, LogMask);
            DateTime tStart = DateTime.Now;
            DriverResult res = _tcpIp.Connect(_connectTimeout);
            if (res.Failed)
            {
                Log.ROn?.Abort("not accessible", Id, res.ErrorCode, LogMask);
                return res;
            }

            // Duration of the successful connect, rounded to whole milliseconds.
            int diffTimeMillisec = Convert.ToInt32((DateTime.Now - tStart).TotalMilliseconds);
            if (_initialConnect)
            {
                // Example: a first connect taking 150 ms sets later timeouts to 300 ms; a failed
                // attempt returns early, so the next success is still measured.
                _connectTimeout = diffTimeMillisec * ConnectTimeoutFactor;
            }

            _initialConnect = false;
            Log.RStd?.Std(MId.leave, Id, diffTimeMillisec, _connectTimeout, _initialConnect, LogMask, LogCat.MeasureTimes);
            return res;
        }

        protected override DriverResult DisconnectBus()
        {
            Log.RNeop?.Neop(MId.enter, Id, LogMask);
            DriverResult res = new DriverResult();
            // After the first disconnect _tcpIp is null, so later calls do nothing and return a
            // default result.
            if (_tcpIp != null)
            {
                res = _tcpIp.Disconnect();
                _tcpIp = null;
            }

            Log.RNeop?.Neop(MId.leave, Id, res.ErrorCode, LogMask, LogCat.MeasureTimes);
            return res;
        }

        public override bool IsConnectionError(uint errCode)
        {
            // Only the listed codes count as connection errors; any other code yields false.
            switch (errCode)
            {
                case 0xDDE11722u:
                case 0xDDE11901u:
                case 0xDDE11721u:
                case 0xDDE1100Bu:
                case 0x19031u:
                    return (true);
            }

            return (false);
        }
    }
}
