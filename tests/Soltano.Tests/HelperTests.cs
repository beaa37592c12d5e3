/*
 * Unit tests of IpHelper and DriverHelper. They cover connection string parsing, subnet checks
 * against the machine's first network address, conversion of values to bytes and back for each VT
 * type, and typed reading of configuration values with defaults, which also writes to the test
 * log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Soltano.Driver.Common;
using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;
using Soltano.Protocol.Ip;
using Xunit;

namespace Soltano.Tests
{
    public class HelperTests
    {
        [Fact]
        public void IpHelper_SplitsConnectionStrings_AndChecksSubnets()
        {
            var port = 0;
            Assert.True(IpHelper.GetIpAndPortAndSetId("tcp://192_168_0_5/9410/", out var ip, ref port, out var id, TestLog.Log, LogCat.None).Success);
            Assert.Equal(IPAddress.Parse("192.168.0.5"), ip);
            Assert.Equal(9410, port);
            Assert.Equal("192.168.0.5:9410", id);

            // Uses the first address FindIpAddresses returns, so the test needs a machine with at
            // least one such address; First throws otherwise.
            var nic = IpHelper.FindIpAddresses(out var res, TestLog.Log, LogCat.None).First();
            var address = ToUint(nic.Address);
            var mask = ToUint(nic.IPv4Mask);
            var localIp = IPAddress.None;
            Assert.True(IpHelper.IsAdressableByRecentIpSetup(ToAddress((address & mask) | (~address & ~mask)), ref localIp, TestLog.Log, LogCat.None));
            Assert.Equal(nic.Address, localIp);
            // Flipping the top bit moves the address out of the subnet for any mask whose top bit
            // is set.
            Assert.False(IpHelper.IsAdressableByRecentIpSetup(ToAddress(address ^ 0x80000000u), ref localIp, TestLog.Log, LogCat.None));
        }

        [Fact]
        public void IpHelper_RefusesABadPortOrAddress()
        {
            var port = 0;
            // A non-numeric port and an address with an octet above 255 give two different error
            // codes.
            Assert.Equal(0xDDE11712u, IpHelper.GetIpAndPortAndSetId("192.168.0.5:http", out _, ref port, out _, TestLog.Log, LogCat.None).ErrorCode);
            Assert.Equal(0xDDE11711u, IpHelper.GetIpAndPortAndSetId("300.1.1.1:9410", out _, ref port, out _, TestLog.Log, LogCat.None).ErrorCode);
        }

        [Fact]
        public void DriverHelper_ConvertsEachVtTypeToBytesAndBack()
        {
            // Each value is paired with its type and must come back from the round trip through
            // bytes with the same CLR type and value.
            var values = new (object Value, VTTypes Type)[]
            {
                ("E84", VTTypes.String), (new byte[] { 1, 2 }, VTTypes.VtString), (1.5f, VTTypes.Real32), (-2.25, VTTypes.Real64),
                ((sbyte)-5, VTTypes.Int8), ((byte)200, VTTypes.Unsigned8), ((short)-300, VTTypes.Int16), ((ushort)0x1234, VTTypes.Unsigned16),
                (-70000, VTTypes.Int32), (0xDDE11001u, VTTypes.Unsigned32), (-(1L << 40), VTTypes.Int64), (ulong.MaxValue, VTTypes.Unsigned64),
                (true, VTTypes.Boolean),
            };
            foreach (var (value, type) in values)
            {
                var bytes = DriverHelper.ObjToByteList(value, (ushort)type).List.ToArray();
                Assert.Equal(value, DriverHelper.ByteArrayToObject(bytes, (ushort)type).Value);
            }
            // Numbers are encoded in little-endian order: 0x1234 becomes 34 12.
            Assert.Equal(new byte[] { 0x34, 0x12 }, DriverHelper.ObjToByteList(0x1234, (ushort)VTTypes.Unsigned16).List);
            // Type code 7, and the value 300, which is too large for Unsigned8, are each refused
            // with an error code of their own.
            Assert.Equal(3722514445u, DriverHelper.ObjToByteList(1, 7).ErrorCode);
            Assert.Equal(3722514435u, DriverHelper.ObjToByteList(300, (ushort)VTTypes.Unsigned8).ErrorCode);

            Assert.Equal(5, DriverHelper.Code2Index(24570));
            Assert.Equal(24570, DriverHelper.Index2Code(5));
        }

        [Fact]
        public void DriverHelper_ReadsTypedConfigValues_WithTheirDefaults()
        {
            var config = new Dictionary<string, string> { { "RxTimeout", "3000" }, { "Path", "drv" }, { "MonitoringRefreshCycle", "fast" } };
            // A value that is found is parsed into the type asked for, so "3000" gives the int
            // 3000.
            Assert.Equal(3000, DriverHelper.GetConfigValue(config, "RxTimeout", 2500, typeof(int), TestLog.Log, LogCat.None));
            Assert.Equal("drv", DriverHelper.GetConfigValue(config, "Path", "", typeof(string), TestLog.Log, LogCat.None));
            // A missing key yields the default converted to uint, so the comparison with 1000u
            // holds, and the lookup is logged.
            Assert.Equal(1000u, DriverHelper.GetConfigValue(config, "TxTimeout", 1000, typeof(uint), TestLog.Log, LogCat.None));
            // a value that does not parse gives the default as the type asked for
            Assert.Equal(100u, DriverHelper.GetConfigValue(config, "MonitoringRefreshCycle", 100, typeof(uint), TestLog.Log, LogCat.None));

            string text;
            // FileShare.ReadWrite lets the log be read while it is still open for writing.
            using (var reader = new StreamReader(new FileStream(TestLog.Log.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                text = reader.ReadToEnd();
            // The missing TxTimeout looked up above must have left this line in the log, naming
            // the key and the default that was used.
            Assert.Contains(text.Split('\n'), line => line.Contains("ON Abort GetConfigValue (LCatDriverIntrnl): not found TxTimeout 1000"));
        }

        /// <summary>
        /// GetAddressBytes returns network order, so reversing the bytes puts the first octet in
        /// the top byte of the uint on a little-endian machine, and masks and bit flips work
        /// numerically; ToAddress reverses this.
        /// </summary>
        private static uint ToUint(IPAddress address) => BitConverter.ToUInt32(address.GetAddressBytes().Reverse().ToArray(), 0);

        private static IPAddress ToAddress(uint address) => new IPAddress(BitConverter.GetBytes(address).Reverse().ToArray());
    }
}
