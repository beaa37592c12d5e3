// Stand-in for the ESDCP side of a Lanrovel drive controller (UDP port 3677): answers discover
// and config set frames with the device's identity and stores the configuration set.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GciDevice
{
    /// <summary>
    /// ESDCP frames: a 54-byte header, byte 0 the command (1 discover, 2 identity, 3 config set, 5 config
    /// taken, 6 refused), 2-7 MAC, 8-11 IP, 12-15 mask, 16-19 gateway, 20-35 device type name, 36-53
    /// user name. Answers are broadcast from port 3677 to port 3678, as the device's address may lie
    /// outside the host's network; a config response adds the configuration the device had before.
    /// </summary>
    public class EsdcpResponder : IDisposable
    {
        public const int DevicePort = 3677, HostPort = 3678;
        private readonly GciDevice _device;
        private readonly UdpClient _udp;

        public EsdcpResponder(GciDevice device)
        {
            _device = device;
            _udp = new UdpClient(new IPEndPoint(IPAddress.Any, DevicePort)) { EnableBroadcast = true };
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => _udp.Close();

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var request = _udp.Receive(ref from);
                    var answer = request.Length < 54 ? null : request[0] == 1 ? Identity(2) : request[0] == 3 ? Configure(request) : null;
                    if (answer != null)
                        _udp.Send(answer, answer.Length, new IPEndPoint(IPAddress.Broadcast, HostPort));
                }
            }
            catch (SocketException)
            {
                // closed
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private byte[] Identity(byte command)
        {
            var frame = new byte[54];
            frame[0] = command;
            _device.Settings["Mac"].Split('-').Select(b => Convert.ToByte(b, 16)).ToArray().CopyTo(frame, 2);
            Addresses().CopyTo(frame, 8);
            Encoding.ASCII.GetBytes(_device.Settings["DeviceName"]).CopyTo(frame, 20);
            Encoding.ASCII.GetBytes(_device.Settings["UserName"]).CopyTo(frame, 36);
            return frame;
        }

        /// <summary> takes IP, mask, gateway and a user name (if not empty) addressed to this device's MAC </summary>
        private byte[] Configure(byte[] request)
        {
            if (BitConverter.ToString(request, 2, 6) != _device.Settings["Mac"])
                return null;
            var before = Addresses();
            var ip = new IPAddress(request.Skip(8).Take(4).ToArray());
            if (request[8] == 0 || request[8] == 127 || request[8] >= 224)
                return Identity(6).Concat(before).ToArray();
            _device.Settings["IpAddress"] = ip.ToString();
            _device.Settings["SubnetMask"] = new IPAddress(request.Skip(12).Take(4).ToArray()).ToString();
            _device.Settings["DefaultGateway"] = new IPAddress(request.Skip(16).Take(4).ToArray()).ToString();
            var name = Encoding.ASCII.GetString(request, 36, 18).TrimEnd('\0');
            if (name.Length > 0)
                _device.Settings["UserName"] = name;
            return Identity(5).Concat(before).ToArray();
        }

        private byte[] Addresses() => new[] { "IpAddress", "SubnetMask", "DefaultGateway" }
            .SelectMany(setting => IPAddress.Parse(_device.Settings[setting]).GetAddressBytes()).ToArray();
    }
}
