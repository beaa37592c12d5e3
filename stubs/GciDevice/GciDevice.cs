// Stand-in for a Lanrovel drive controller's GCI service: answers GCI request frames from a
// parameter table read from a small text file, and stores the values written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GciDevice
{
    /// <summary>
    /// A device and its parameters. Frames as the Soltano GCI protocol encodes them: a 28-byte header
    /// (byte 0 message type, 1 service, 2 qualifier 0x80, 0x40 on error, 3 transaction id, 4-7 length
    /// after byte 7, then P0-P4; P0 holds the state and in byte 2 the data type, P1 the index, P2 the
    /// subindex, P3/P4 a numeric value), then the data area (strings, block slots).
    /// </summary>
    public class GciDevice
    {
        private const int HeaderSize = 28;
        private const ushort NoSuchParameter = 0x8423, ServiceNotSupported = 0x900A;
        private static readonly string[] TypeNames = { "I8", "I16", "I32", "U8", "U16", "U32", "R32", "VS", "OS", "R64", "I64", "U64" };
        private static readonly byte[] GciTypes = { 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x11, 0x15, 0x1B };
        private static readonly int[] Sizes = { 1, 2, 4, 1, 2, 4, 4, 0, 0, 8, 8, 8 };
        private readonly Dictionary<int, Parameter> _parameters = new Dictionary<int, Parameter>();

        /// <summary> reads the settings (name=value) and parameters (index;subindex;type;value) of a parameter file </summary>
        public GciDevice(string parameterFile)
        {
            foreach (var line in File.ReadAllLines(parameterFile).Select(l => l.Split(new[] { "//" }, StringSplitOptions.None)[0].Trim()).Where(l => l.Length > 0))
            {
                var fields = line.Split(';');
                if (fields.Length == 1)
                {
                    var setting = line.Split(new[] { '=' }, 2);
                    Settings[setting[0].Trim()] = setting[1].Trim();
                    continue;
                }
                var type = Array.IndexOf(TypeNames, fields[2].Trim());
                _parameters[Key(ushort.Parse(fields[0]), byte.Parse(fields[1]))] = new Parameter { Type = type, Value = Parse(type, fields[3].Trim()) };
            }
        }

        /// <summary> the device settings: SegmentSize, and DeviceName, UserName, Mac, IpAddress, SubnetMask, DefaultGateway for ESDCP </summary>
        public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>();

        /// <summary> the requests answered so far </summary>
        public int Requests { get; private set; }

        /// <summary> the value of a parameter as stored (little-endian number or ASCII text) </summary>
        public byte[] Value(ushort index, byte subIndex) => _parameters[Key(index, subIndex)].Value;

        /// <summary> the response to a request frame, or null for a frame that is no request </summary>
        public byte[] Answer(byte[] request)
        {
            if (request.Length < HeaderSize || request[0] != 0)
                return null;
            lock (_parameters)
            {
                Requests++;
                var response = new byte[HeaderSize];
                Array.Copy(request, response, HeaderSize);
                response[0] = 1;
                response[2] = 0x80;
                var data = new List<byte>();
                ushort state = 0;
                switch (request[1])
                {
                    case 0x01: // parameter read
                        state = Read(P(request, 1), request[16], response, data);
                        break;
                    case 0x02: // parameter write
                        state = Write(P(request, 1), request[16], request.Length > HeaderSize ? request.Skip(HeaderSize).ToArray() : request.Skip(20).Take(8).ToArray());
                        break;
                    case 0x03: // parameter read block: slots index, subindex, size
                    case 0x04: // parameter write block: slots index, subindex, size, 4 value bytes
                        var slotSize = request[1] == 0x03 ? 4 : 8;
                        for (var slot = HeaderSize; slot + slotSize <= request.Length; slot += slotSize)
                            data.AddRange(BlockSlot(request, slot, request[1] == 0x04));
                        break;
                    case 0x10: // get segment size
                        BitConverter.GetBytes(uint.Parse(Settings["SegmentSize"])).CopyTo(response, 20);
                        break;
                    case 0x11: // get supported services: P1 bit n for service n, P2 bit 0 index addressing
                        BitConverter.GetBytes((1u << 1) | (1u << 2) | (1u << 3) | (1u << 4) | (1u << 0x10) | (1u << 0x11)).CopyTo(response, 12);
                        BitConverter.GetBytes(1u).CopyTo(response, 16);
                        break;
                    default:
                        state = ServiceNotSupported;
                        break;
                }
                if (state != 0)
                    response[2] |= 0x40;
                BitConverter.GetBytes(state).CopyTo(response, 8);
                response = response.Concat(data).ToArray();
                BitConverter.GetBytes(response.Length - 8).CopyTo(response, 4);
                return response;
            }
        }

        private ushort Read(ushort index, byte subIndex, byte[] response, List<byte> data)
        {
            if (!_parameters.TryGetValue(Key(index, subIndex), out var parameter))
                return NoSuchParameter;
            response[10] = GciTypes[parameter.Type];
            if (Sizes[parameter.Type] == 0)
                data.AddRange(parameter.Value);
            else
                parameter.Value.CopyTo(response, 20);
            return 0;
        }

        private ushort Write(ushort index, byte subIndex, byte[] value)
        {
            if (!_parameters.TryGetValue(Key(index, subIndex), out var parameter))
                return NoSuchParameter;
            parameter.Value = Sizes[parameter.Type] == 0 ? value : value.Concat(new byte[8]).Take(Sizes[parameter.Type]).ToArray();
            return 0;
        }

        /// <summary> a response slot: index, subindex, size (0x80 on error), 4 bytes of value or error code </summary>
        private byte[] BlockSlot(byte[] request, int offset, bool write)
        {
            var index = BitConverter.ToUInt16(request, offset);
            var subIndex = request[offset + 2];
            var slot = new byte[8];
            Array.Copy(request, offset, slot, 0, 3);
            var state = _parameters.TryGetValue(Key(index, subIndex), out var parameter) ? (ushort)0 : NoSuchParameter;
            if (state == 0 && (Sizes[parameter.Type] == 0 || Sizes[parameter.Type] > 4))
                state = ServiceNotSupported;
            if (state == 0 && write)
                state = Write(index, subIndex, request.Skip(offset + 4).Take(request[offset + 3]).ToArray());
            if (state != 0)
            {
                slot[3] = 0x80;
                BitConverter.GetBytes((uint)state).CopyTo(slot, 4);
            }
            else
            {
                slot[3] = (byte)Sizes[parameter.Type];
                if (!write)
                    parameter.Value.CopyTo(slot, 4);
            }
            return slot;
        }

        private static ushort P(byte[] frame, int parameter) => BitConverter.ToUInt16(frame, 8 + 4 * parameter);

        private static int Key(ushort index, byte subIndex) => (index << 8) | subIndex;

        private static byte[] Parse(int type, string text)
        {
            switch (TypeNames[type])
            {
                case "VS": return Encoding.ASCII.GetBytes(text);
                case "OS": return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(2 * i, 2), 16)).ToArray();
                case "R32": return BitConverter.GetBytes(float.Parse(text, CultureInfo.InvariantCulture));
                case "R64": return BitConverter.GetBytes(double.Parse(text, CultureInfo.InvariantCulture));
                default:
                    var number = text.StartsWith("-") ? BitConverter.GetBytes(long.Parse(text)) : BitConverter.GetBytes(ulong.Parse(text));
                    return number.Take(Sizes[type]).ToArray();
            }
        }

        private class Parameter
        {
            public int Type;
            public byte[] Value;
        }
    }
}
