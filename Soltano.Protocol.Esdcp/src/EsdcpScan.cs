using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;
using Soltano.Protocol.Ip;
using Soltano.Protocol.UdpIp;

namespace Soltano.Protocol.Esdcp
{
    /// <summary>
    /// Implements the methods to discover and set the IP config of Lanrovel devices through ESDCP protocol.
    /// </summary>
    public partial class Esdcp
    {
        /// <summary>
        /// Scans the specified computer network cards to find devices type in scanableTypes which responded to ESDCP discover.
        /// </summary>
        /// <param name="timeout">The timeout to scan networks.</param>
        /// <param name="scanableTypes">The scanable type of devices, i.e. 9400xxx</param>
        /// <param name="networkToScan">The network on which the scan is to be performed.</param>
        /// <returns>List of IP of all devices found or a error code</returns>
        public EsdcpScanResult HandleDiscoverProtocol(int timeout, IEnumerable<string> scanableTypes, string networkToScan)
        {
            Log.RStd?.Std("enter", networkToScan, timeout, LogMask, LogCat.ProtocolCode);

            string[] types = scanableTypes as string[] ?? scanableTypes.ToArray();

            if (Log.NeopReleased)
            {
                foreach (string n in types)
                {
                    Log.Neop("scanable type", n, LogMask, LogCat.ProtocolCode);
                }
            }

            ThreadPriority priority = Thread.CurrentThread.Priority;
            // The listener thread starts ListenerStartTime before any discover is sent, so replies
            // that arrive right after the broadcast are already being collected. It runs at the
            // caller's priority so it is not starved while the sends run.
            Thread thread = new Thread(() => ReceiveEsdcpIdentityRespThread(timeout)) { Priority = priority };
            thread.Start();

            SendEsdcpDiscoverByAllMatchingNetworkInterfaces(networkToScan, out bool ipv4NetworkFound);

            if (!ipv4NetworkFound)
            {
                // No selected interface passed the validity checks, so no discover went out and
                // waiting for replies is pointless. The listener is stopped before returning.
                thread.Abort();
                Log.ROn?.Abort("invalid configuration, no IPV4", networkToScan, 3722514533u, LogMask, LogCat.ProtocolCode);
                return new EsdcpScanResult(3722514533u);
            }

            // The listener listens for the same timeout and then closes its socket, so it is given
            // ListenerCloseTime more. If it has not finished by then, it is aborted and the scan
            // reports the timeout code instead of a partial list.
            if (!thread.Join(timeout + ListenerCloseTime))
            {
                thread.Abort();
                Log.ROn?.Abort("timeout", 3722514448u, LogMask, LogCat.ProtocolCode);
                return new EsdcpScanResult(3722514448u);
            }

            List<string> iPAddresses = new List<string>();

            // With no replies the result is an empty list, not an error.
            if (_identities.Count > 0)
            {
                iPAddresses = EvaluateEsdcpIdentityResponses(types);
            }

            Log.RNeop?.Neop("leave", iPAddresses.Count, LogMask, LogCat.ProtocolCode);

            return new EsdcpScanResult(iPAddresses);
        }

        /// <summary>
        /// Scans the specified computer network cards to find devices type in scanableTypes which responded to ESDCP discover.
        /// </summary>
        /// <param name="timeout">The timeout to scan networks.</param>
        /// <param name="scanableTypes">The scanable type of devices, i.e. 9400xxx.</param>
        /// <param name="networkToScan">The network on which the scan is to be performed.</param>
        /// <returns>List of IP of all devices found or a error code</returns>
        public DrvScanResultExtended HandleDiscoverProtocolExtended(int timeout, IEnumerable<string> scanableTypes, string networkToScan)
        {
            Log.RStd?.Std("enter", networkToScan, timeout, LogMask, LogCat.ProtocolCode);

            string[] types = scanableTypes as string[] ?? scanableTypes.ToArray();

            if (Log.NeopReleased)
            {
                foreach (string n in types)
                {
                    Log.Neop("scanable type", n, LogMask, LogCat.ProtocolCode);
                }
            }

            ThreadPriority priority = Thread.CurrentThread.Priority;
            Thread thread = new Thread(() => ReceiveEsdcpIdentityRespThread(timeout)) { Priority = priority };
            thread.Start();

            SendEsdcpDiscoverByAllMatchingNetworkInterfaces(networkToScan, out bool ipv4NetworkFound);

            if (!ipv4NetworkFound)
            {
                thread.Abort();
                Log.ROn?.Abort("invalid configuration, no IPV4", networkToScan, 3722514533u, LogMask, LogCat.ProtocolCode);
                return new DrvScanResultExtended(3722514533u);
            }

            if (!thread.Join(timeout + ListenerCloseTime))
            {
                thread.Abort();
                Log.ROn?.Abort("timeout", 3722514448u, LogMask, LogCat.ProtocolCode);
                return new DrvScanResultExtended(3722514448u);
            }

            List<DrvScanResultPerDevice> iPAddresses = new List<DrvScanResultPerDevice>();

            if (_identities.Count > 0)
            {
                iPAddresses = EvaluateEsdcpIdentityResponsesExtended(types);
            }

            Log.RNeop?.Neop("leave", iPAddresses.Count, LogMask, LogCat.ProtocolCode);

            return new DrvScanResultExtended(iPAddresses);
        }

        /// <summary>
        /// Sets the IP config to the device.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <param name="configData">The configuration data.</param>
        /// <returns>DriverResult</returns>
        public DriverResult HandleConfigureProtocol(int timeout, IDictionary<string, object> configData)
        {
            // configData must contain the MAC, IP, Mask and GTW keys. A missing key throws from
            // the indexer before any thread is started.
            Log.RStd?.Std("enter", timeout,
              configData[EsdcpConfigKeys.Get("MAC")],
              configData[EsdcpConfigKeys.Get("IP")],
              configData[EsdcpConfigKeys.Get("Mask")],
              configData[EsdcpConfigKeys.Get("GTW")],
              LogMask, LogCat.ProtocolCode);

            ThreadPriority priority = Thread.CurrentThread.Priority;
            Thread thread = new Thread(() => ReceiveEsdcpConfigRespThread(timeout)) { Priority = priority };
            thread.Start();

            SendEsdcpConfigSetByAllMatchingNetworkInterfaces(configData, out bool ipv4NetworkFound);

            // No IPv4 interface passed the checks, so nothing was sent. The listener is stopped
            // and the configuration is not applied.
            if (!ipv4NetworkFound)
            {
                thread.Abort();
                Log.ROn?.Abort("invalid configuration, no IPV4", 3722514533u, LogMask, LogCat.ProtocolCode);
                return new DriverResult(3722514533u);
            }

            if (!thread.Join(timeout + ListenerCloseTime))
            {
                thread.Abort();
                Log.ROn?.Abort("timeout", 3722514448u, LogMask, LogCat.ProtocolCode);
                return new DriverResult(3722514448u);
            }

            // Runs only after the listener has finished, so the stored result and message are
            // complete when they are read.
            DriverResult res = EvaluateEsdcpConfigResponse(configData);

            Log.RStd?.Std("leave",
              configData[EsdcpConfigKeys.Get("MAC")],
              configData[EsdcpConfigKeys.Get("IP")],
              configData[EsdcpConfigKeys.Get("Mask")],
              configData[EsdcpConfigKeys.Get("GTW")],
              res.ErrorCode, LogMask, LogCat.ProtocolCode);

            return res;
        }

        /// <summary>
        /// Sends the ESDCP discover.
        /// </summary>
        /// <param name="networkToScan">The network on which we want to scan.</param>
        /// <param name="networkFound">if set to <c>true</c> [network found].</param>
        private void SendEsdcpDiscoverByAllMatchingNetworkInterfaces(string networkToScan, out bool networkFound)
        {
            networkFound = false;
            Thread.Sleep(ListenerStartTime);

            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // select all or specific network
                if (networkToScan != "all" && networkToScan != networkInterface.Name)
                {
                    // "all" selects every interface. Any other value must equal the interface name
                    // exactly, with case-sensitive ordinal comparison.
                    Log.RNeop?.Neop("skip, unselected", networkInterface.Name, networkToScan, LogMask, LogCat.ProtocolCode);
                    continue;
                }

                if (!IsInterfaceValidForEsdcp(networkInterface))
                {
                    continue;
                }

                // This is set as soon as an interface passes the checks, even if every send on it
                // fails afterwards. It only means an IPv4 interface existed, not that a discover
                // left the host.
                networkFound = true;

                foreach (UnicastIPAddressInformation uniIp in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (uniIp.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        Log.RNeop?.Neop("skip address, not IPv4", uniIp.Address.ToString(), networkInterface.Name, uniIp.Address.AddressFamily, LogMask, LogCat.ProtocolCode);
                        continue;
                    }

                    if (!SendEsdpcDiscover(networkInterface, uniIp).Success)
                    {
                        continue;
                    }

                    // Only one discover is sent per interface: the first IPv4 address whose send
                    // succeeds. A failed send moves on to the next IPv4 address of the same
                    // interface.
                    break;
                }
            }
        }

        /// <summary>
        /// Sends the ESDCP discover.
        /// </summary>
        /// <param name="networkInterface">The network interface.</param>
        /// <param name="ip">The ip.</param>
        /// <returns>DriverResult</returns>
        private DriverResult SendEsdpcDiscover(NetworkInterface networkInterface, IPAddressInformation ip)
        {
            Log.RNeop?.Neop("enter", networkInterface.Name, ip.Address, LogMask, LogCat.ProtocolCode);

            Collection<SocketOption> options = new Collection<SocketOption>
            {
                new SocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1)
            };

            UdpResult res = Transmit(new IPEndPoint(ip.Address, EsdcpRequLocalPort), new IPEndPoint(IPAddress.Broadcast, EsdcpRequRemotePort), EsdcpStruct.Discover, DiscoverTxTimeout, options);

            if (res.Failed)
            {
                Log.ROn?.Abort(networkInterface.Name, ip.Address, res.ErrorCode, res.ErrorClass, LogMask, LogCat.ProtocolCode);
                return res;
            }

            Log.RNeop?.Neop("leave", networkInterface.Name, ip.Address, LogMask, LogCat.ProtocolCode);

            return new DriverResult();
        }

        /// <summary>
        /// Receives the ESDCP identity response thread.
        /// </summary>
        /// <param name="scanTimeout">The scan timeout.</param>
        private void ReceiveEsdcpIdentityRespThread(int scanTimeout)
        {
            Log.RNeop?.Neop("enter", scanTimeout, LogMask, LogCat.ProtocolCode);

            // Listens on all local addresses at port 3678 for the whole timeout and collects every
            // datagram received.
            UdpResult res = Listen(new IPEndPoint(IPAddress.Any, EsdcpRespRemotePort), new IPEndPoint(IPAddress.Any, EsdcpRespLocalPort), scanTimeout);

            lock (_identities)
            {
                // Cleared under the lock so that a scan never reports devices left over from an
                // earlier scan on the same instance.
                _identities.Clear();


                foreach (KeyValuePair<IPEndPoint, byte[]> kvp in res.ListenResult)
                {
                    // Only datagrams sent from port 3677 count as device replies. Anything else
                    // arriving on the local port is dropped.
                    if (kvp.Key.Port != EsdcpRespRemotePort)
                    {
                        continue;
                    }

                    _identities.Add(kvp.Key.Address, kvp.Value);
                }
            }
            Log.RNeop?.Neop("leave", res.ListenResult.Count, LogMask, LogCat.ProtocolCode);
        }

        /// <summary>
        /// Checks the type of the device and extracts valid IP addresses.
        /// </summary>
        /// <returns>List of IP addresses</returns>
        /// <param name="scanableTypes">The scanable types.</param>
        private List<string> EvaluateEsdcpIdentityResponses(IEnumerable<string> scanableTypes)
        {
            List<string> validHostAddresses = new List<string>();

            foreach (KeyValuePair<IPAddress, byte[]> kvp in _identities)
            {
                // 54 is the length passed for an identity frame. Frames that fail to parse as an
                // identity are skipped without logging.
                EsdcpStruct identityResponse = new EsdcpStruct(Log, kvp.Key, kvp.Value, 54, EsdcpCmd.Identity);

                if (!identityResponse.IsValid)
                {
                    continue;
                }

                // Both callers already pass an array, so this is only a cast and not a fresh copy
                // on each pass.
                string[] types = scanableTypes as string[] ?? scanableTypes.ToArray();

                string deviceType = identityResponse.DeviceName;

                // filter the right devices
                if (!IsScanableType(deviceType, types))
                {
                    Log.RStd?.Std("ignore on type", deviceType, identityResponse.IpAddress, identityResponse.LastError.ErrorCode, LogMask, LogCat.ProtocolCode | LogCat.ProtocolData);
                    continue;
                }

                string ip = identityResponse.IpAddress;

                // filter broadcast adresses
                if (!IsValidHostAddress(ip))
                {
                    Log.RStd?.Std("ignore on address", deviceType, identityResponse.IpAddress, LogMask, LogCat.ProtocolCode | LogCat.ProtocolData);
                    continue;
                }

                validHostAddresses.Add(ip);
                Log.RStd?.Std("valid", deviceType, ip, LogMask, LogCat.ProtocolCode | LogCat.ProtocolData);
            }

            return validHostAddresses;
        }

        /// <summary>
        /// Checks the type of the device and extracts valid IP addresses.
        /// </summary>
        /// <returns>List of IP addresses</returns>
        /// <param name="scanableTypes">The scanable types.</param>
        private List<DrvScanResultPerDevice> EvaluateEsdcpIdentityResponsesExtended(IEnumerable<string> scanableTypes)
        {
            List<DrvScanResultPerDevice> validHostAddresses = new List<DrvScanResultPerDevice>();

            foreach (KeyValuePair<IPAddress, byte[]> kvp in _identities)
            {
                EsdcpStruct identityResponse = new EsdcpStruct(Log, kvp.Key, kvp.Value, 54, EsdcpCmd.Identity);

                if (!identityResponse.IsValid)
                {
                    continue;
                }

                string[] types = scanableTypes as string[] ?? scanableTypes.ToArray();

                string deviceType = identityResponse.DeviceName;

                // filter the right devices
                if (!IsScanableType(deviceType, types))
                {
                    Log.RNeop?.Neop("ignore on type", deviceType, identityResponse.IpAddress, identityResponse.LastError.ErrorCode, LogMask, LogCat.ProtocolCode | LogCat.ProtocolData);
                    continue;
                }

                // Each device carries MAC, IP, mask, gateway and name under the same keys that
                // HandleConfigureProtocol reads. A scanned entry can therefore be edited and
                // passed back as configData.
                DrvScanResultPerDevice device = new DrvScanResultPerDevice();
                device.Items.Add(EsdcpConfigKeys.Get("MAC"), identityResponse.Mac);
                device.Items.Add(EsdcpConfigKeys.Get("IP"), identityResponse.IpAddress);
                device.Items.Add(EsdcpConfigKeys.Get("Mask"), identityResponse.SubnetMask);
                device.Items.Add(EsdcpConfigKeys.Get("GTW"), identityResponse.DefaultGateway);
                device.Items.Add(EsdcpConfigKeys.Get("Name"), identityResponse.UserName);

                Log.RStd?.Std("valid", identityResponse.DeviceName, identityResponse.IpAddress, identityResponse.SubnetMask, identityResponse.DefaultGateway, identityResponse.Mac, LogMask, LogCat.ProtocolCode | LogCat.ProtocolData);
                validHostAddresses.Add(device);

            }

            Log.RNeop?.Neop("leave", _identities.Count, validHostAddresses.Count, LogMask, LogCat.ProtocolCode | LogCat.ProtocolData);
            return validHostAddresses;
        }

        /// <summary>
        /// Checks the type of the device and extracts valid IP addresses.
        /// </summary>
        /// <param name="deviceType">Type of the device.</param>
        /// <param name="scanableTypes">The scanable types.</param>
        /// <returns>true if valid</returns>
        private static bool IsScanableType(string deviceType, IEnumerable<string> scanableTypes)
        {
            foreach (string type in scanableTypes)
            {
                // Types match by case-insensitive prefix, so "9400" accepts "9400123" and
                // "9400abc". An empty type string matches every device, and an empty type list
                // matches none.
                if (deviceType.StartsWith(type, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                // "__*" is a wildcard that accepts every device type.
                if (type == "__*")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends the ESDCP configuration set.
        /// </summary>
        /// <param name="configData">The configuration data.</param>
        /// <param name="networkFound">if set to <c>true</c> [network found].</param>
        private void SendEsdcpConfigSetByAllMatchingNetworkInterfaces(IDictionary<string, object> configData, out bool networkFound)
        {
            networkFound = false;
            Thread.Sleep(ListenerStartTime);

            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!IsInterfaceValidForEsdcp(networkInterface))
                {
                    continue;
                }

                networkFound = true;

                foreach (UnicastIPAddressInformation uniIp in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (uniIp.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        Log.RNeop?.Neop("skip address, not IPv4", uniIp.Address.ToString(), networkInterface.Name, uniIp.Address.AddressFamily, LogMask, LogCat.ProtocolCode);
                        continue;
                    }

                    if (!SendEsdpcConfigSet(configData, networkInterface, uniIp).Success)
                    {
                        continue;
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Send the ESDCP Config set.
        /// </summary>
        /// <param name="configData">The config data.</param>
        /// <param name="networkInterface">The network interface.</param>
        /// <param name="ip">The ip.</param>
        /// <returns>DriverResult</returns>
        private DriverResult SendEsdpcConfigSet(IDictionary<string, object> configData, NetworkInterface networkInterface, IPAddressInformation ip)
        {
            Log.RNeop?.Neop("enter", networkInterface.Name, ip.Address, LogMask, LogCat.ProtocolCode);

            Collection<SocketOption> options = new Collection<SocketOption>
            {
                new SocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1)
            };

            // Same addressing as the discover. The config set is broadcast so that a device whose
            // current address is unreachable from this host can still be reconfigured. The device
            // is then picked out by the data inside the frame.
            UdpResult res = Transmit(new IPEndPoint(ip.Address, EsdcpRequLocalPort), new IPEndPoint(IPAddress.Broadcast, EsdcpRequRemotePort), EsdcpStruct.ConfigSet(configData), DiscoverTxTimeout, options);

            if (res.Failed)
            {
                Log.ROn?.Abort(networkInterface.Name, ip.Address, res.ErrorCode, res.ErrorClass, LogMask, LogCat.ProtocolCode);
                return res;
            }

            Log.RNeop?.Neop("leave", networkInterface.Name, ip.Address, LogMask, LogCat.ProtocolCode);

            return new DriverResult();
        }

        /// <summary>
        /// Receives the ESDCP configuration response thread.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        private void ReceiveEsdcpConfigRespThread(int timeout)
        {
            Log.RNeop?.Neop("enter", timeout, LogMask, LogCat.ProtocolCode);

            UdpResult res = Listen(new IPEndPoint(IPAddress.Any, EsdcpRespRemotePort), new IPEndPoint(IPAddress.Any, EsdcpRespLocalPort), timeout);

            // The listen result is stored first, so a failed listen is passed on unchanged and the
            // message stays unset.
            _receiveEsdcpConfigResult.Result = res;

            if (res.Success)
            {
                // Exactly one reply is required, because the config set is broadcast and several
                // replies cannot be told apart. No reply and more than one reply each return their
                // own error code.
                switch (res.ListenResult.Count)
                {
                    case 0:
                        _receiveEsdcpConfigResult.Result = new DriverResult(3722514446u);
                        break;
                    case 1:
                        _receiveEsdcpConfigResult.Message = res.ListenResult.First();
                        break;
                    default:
                        _receiveEsdcpConfigResult.Result = new DriverResult(3722514447u);
                        break;
                }
            }
            Log.RNeop?.Neop("leave", _receiveEsdcpConfigResult.Result.ErrorCode, LogMask, LogCat.ProtocolCode);
        }

        /// <summary>
        /// Evaluates the ESDPC config response.
        /// </summary>
        /// <param name="configData">The configuration data.</param>
        /// <returns>DriverResult</returns>
        private DriverResult EvaluateEsdcpConfigResponse(IDictionary<string, object> configData)
        {
            if (_receiveEsdcpConfigResult.Result.Failed)
            {
                Log.ROn?.Abort("config resp RX", _receiveEsdcpConfigResult.Result.ErrorCode, LogMask, LogCat.ProtocolCode);
                return _receiveEsdcpConfigResult.Result;
            }

            // ushort.MaxValue is passed as the length for a config response. The actual length is
            // read back from Len below.
            EsdcpStruct esdcpResponse = new EsdcpStruct(Log, _receiveEsdcpConfigResult.Message.Key.Address, _receiveEsdcpConfigResult.Message.Value, ushort.MaxValue, EsdcpCmd.ConfigResp);

            // Command 5 accepts the configuration and 6 means the device refused it. Any other
            // value is reported as an invalid response.
            switch (esdcpResponse.Cmd)
            {
                case 5:
                    break;
                case 6:
                    Log.ROn?.Abort("Config refused by device", 3722517264u, LogMask, LogCat.ProtocolCode);
                    return new DriverResult(3722517264u);
                default:
                    Log.ROn?.Abort("invalid Config response", esdcpResponse.Cmd, 3722517249u, LogMask, LogCat.ProtocolCode);
                    return new DriverResult(3722517249u);
            }

            // checks if the device response contains old config or only the Name is checked
            if (esdcpResponse.Len > 54)
            {
                // verify device ip against configured ip
                if (esdcpResponse.IpAddress != string.Empty && esdcpResponse.IpAddress != configData[EsdcpConfigKeys.Get("IP")].ToString())
                {
                    Log.ROn?.Abort("IpAddress doesn't match", esdcpResponse.IpAddress, configData[EsdcpConfigKeys.Get("IP")], 3722517265u, LogMask, LogCat.ProtocolCode);
                    return new DriverResult(3722517265u);
                }

                if (esdcpResponse.SubnetMask != string.Empty && esdcpResponse.SubnetMask != configData[EsdcpConfigKeys.Get("Mask")].ToString())
                {
                    Log.ROn?.Abort("SubnetMask doesn't match", esdcpResponse.SubnetMask, configData[EsdcpConfigKeys.Get("Mask")], 3722517265u, LogMask, LogCat.ProtocolCode);
                    return new DriverResult(3722517265u);
                }

                if (esdcpResponse.DefaultGateway != string.Empty && esdcpResponse.DefaultGateway != configData[EsdcpConfigKeys.Get("GTW")].ToString())
                {
                    Log.ROn?.Abort("DefaultGateway doesn't match", esdcpResponse.DefaultGateway, configData[EsdcpConfigKeys.Get("GTW")], 3722517265u, LogMask, LogCat.ProtocolCode);
                    return new DriverResult(3722517265u);
                }
            }
            else
            {
                Log.RNeop?.Neop("no check of setup", LogMask, LogCat.ProtocolCode);
            }

            Log.RNeop?.Neop("leave", 0, LogMask, LogCat.ProtocolCode);
            return new DriverResult();
        }

        /// <summary>
        /// Determines whether [is interface valid for esdcp] [the specified network interface].
        /// </summary>
        /// <param name="networkInterface">The network interface.</param>
        /// <returns>
        ///   <c>true</c> if [is interface valid for esdcp] [the specified network interface]; otherwise, <c>false</c>.
        /// </returns>
        private bool IsInterfaceValidForEsdcp(NetworkInterface networkInterface)
        {
            if (networkInterface.OperationalStatus != OperationalStatus.Up)
            {
                Log.ROn?.Abort("skip, not operational", networkInterface.Name, LogMask, LogCat.ProtocolCode);
                return false;
            }

            // Interfaces without multicast support are skipped, like tunnel adapters that cannot
            // carry the broadcast.
            if (!networkInterface.SupportsMulticast)
            {
                Log.ROn?.Abort("skip, no multicast", networkInterface.Name, LogMask, LogCat.ProtocolCode);
                return false;
            }

            // Interfaces without IPv4 properties are skipped. Their index is read next, so the
            // null check must come first.
            if (networkInterface.GetIPProperties().GetIPv4Properties() == null)
            {
                Log.ROn?.Abort("skip, no IPv4", networkInterface.Name, LogMask, LogCat.ProtocolCode);
                return false;
            }

            int index = networkInterface.GetIPProperties().GetIPv4Properties().Index;

            // Comparing the IPv4 index with the loopback index excludes the loopback adapter even
            // when it reports Up and multicast support.
            if (NetworkInterface.LoopbackInterfaceIndex == index)
            {
                Log.RNeop?.Neop("skip, loopback", networkInterface.Name, LogMask, LogCat.ProtocolCode);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checkif it is a valide IP address to connect.
        /// </summary>
        /// <param name="ipAddress">The IP-address, see <see cref="IPAddress.TryParse(string, out IPAddress)"/></param>
        /// <returns>returns true, if IP can be addressed by a unicast communication.</returns>
        private static bool IsValidHostAddress(string ipAddress)
        {
            // Text that is not an IP address is rejected, so a device reporting an empty or
            // malformed address is ignored.
            if (!IPAddress.TryParse(ipAddress, out IPAddress ip))
            {
                return false;
            }

            // we can connect to unicast address
            if (IPAddress.IsLoopback(ip))
            {
                return false;
            }

            byte[] bytes = ip.GetAddressBytes();

            switch (bytes[0])
            {
                case 0:
                case 127:
                case 255:
                    return false;
            }

            // subnet address or broadcast
            switch (bytes[3])
            {
                case 0:
                case 255:
                    return false;
            }

            return true;
        }
    }
}
