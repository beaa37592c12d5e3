using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;
using Soltano.Logger.Contracts;

namespace Soltano.Protocol.Esdcp
{
    /// <summary>
    /// An ESDCP frame. Its 54-byte header: byte 0 the command (EsdcpCmd), byte 1 reserved, bytes 2-7
    /// the MAC address, 8-11 IP address, 12-15 subnet mask, 16-19 default gateway (network byte
    /// order), 20-35 the device type name, 36-53 the user name (ASCII, zero-padded). A device answers a
    /// discover with its identity (54 bytes) and a config set with command 5 or 6 and the configuration
    /// it then has; a longer config response adds the configuration it had before (12 bytes).
    /// </summary>
    public class EsdcpStruct
    {
        public const int HeaderSize = 54;
        private const int MacOffset = 2, IpOffset = 8, MaskOffset = 12, GatewayOffset = 16, DeviceNameOffset = 20, UserNameOffset = 36;
        private readonly byte[] _frame;

        /// <param name="log">log of the protocol</param>
        /// <param name="sender">address the frame came from</param>
        /// <param name="frame">the received frame</param>
        /// <param name="len">the longest frame expected</param>
        /// <param name="cmd">the command expected: an identity, or a config response (5 or 6)</param>
        public EsdcpStruct(ISoltanoLog log, IPAddress sender, byte[] frame, int len, EsdcpCmd cmd)
        {
            _frame = frame ?? new byte[0];
            IsValid = _frame.Length >= HeaderSize && _frame.Length <= len && (cmd != EsdcpCmd.Identity || Cmd == (int)EsdcpCmd.Identity);
            LastError = IsValid ? new DriverResult() : new DriverResult(LanrovelErrorCodes.ErrDataInvalid);
            log.RNeop?.Neop(sender, cmd, Cmd, Len, IsValid, DeviceName, IpAddress, LogCat.ProtocolData);
        }

        /// <summary> the discover request </summary>
        public static byte[] Discover => Header(EsdcpCmd.Discover);

        public bool IsValid { get; }
        public DriverResult LastError { get; }
        public int Len => _frame.Length;
        public int Cmd => _frame.Length > 0 ? _frame[0] : -1;
        public string Mac => _frame.Length >= MacOffset + 6 ? BitConverter.ToString(_frame, MacOffset, 6) : string.Empty;
        public string IpAddress => Address(IpOffset);
        public string SubnetMask => Address(MaskOffset);
        public string DefaultGateway => Address(GatewayOffset);
        public string DeviceName => Text(DeviceNameOffset, UserNameOffset - DeviceNameOffset);
        public string UserName => Text(UserNameOffset, HeaderSize - UserNameOffset);

        /// <summary>
        /// the request to set the configuration of the device with configData's MAC to its IP, Mask
        /// and GTW, and its user name to Name where given
        /// </summary>
        public static byte[] ConfigSet(IDictionary<string, object> configData)
        {
            var frame = Header(EsdcpCmd.ConfigSet);
            var mac = configData[EsdcpConfigKeys.Get("MAC")].ToString().Replace("-", "").Replace(":", "");
            for (var i = 0; i < 6; i++)
                frame[MacOffset + i] = Convert.ToByte(mac.Substring(2 * i, 2), 16);
            IPAddress.Parse(configData[EsdcpConfigKeys.Get("IP")].ToString()).GetAddressBytes().CopyTo(frame, IpOffset);
            IPAddress.Parse(configData[EsdcpConfigKeys.Get("Mask")].ToString()).GetAddressBytes().CopyTo(frame, MaskOffset);
            IPAddress.Parse(configData[EsdcpConfigKeys.Get("GTW")].ToString()).GetAddressBytes().CopyTo(frame, GatewayOffset);
            if (configData.TryGetValue(EsdcpConfigKeys.Get("Name"), out var name))
                Encoding.ASCII.GetBytes(name.ToString().Take(HeaderSize - UserNameOffset).ToArray()).CopyTo(frame, UserNameOffset);
            return frame;
        }

        private static byte[] Header(EsdcpCmd cmd)
        {
            var frame = new byte[HeaderSize];
            frame[0] = (byte)cmd;
            return frame;
        }

        private string Address(int offset) =>
            _frame.Length >= offset + 4 ? new IPAddress(_frame.Skip(offset).Take(4).ToArray()).ToString() : string.Empty;

        private string Text(int offset, int size) =>
            _frame.Length >= offset + size ? Encoding.ASCII.GetString(_frame, offset, size).TrimEnd('\0') : string.Empty;
    }
}
