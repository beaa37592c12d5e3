// Stands in for the boot loader of an 8400 or i300/i500 device: the control unit and the units
// behind its gateway (base unit, 2nd CU, MCI, EEPROM, FPGA) answer the boot-loader frames, 5E, the
// length (high byte first), the gateway's unit, the command and its data, then, on the i300, the
// CRC-16/IBM of all before it (low byte first; a frame whose CRC is wrong is answered NACK).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BootLoaders
{
    public class BootLoader8400
    {
        private const byte Nack = 0xA1;
        private readonly bool crc;

        public BootLoader8400(bool crc)
        {
            this.crc = crc;
        }

        /// <summary> the units by the byte that addresses them behind the gateway; 0 is the control unit </summary>
        public Dictionary<byte, LoaderUnit> Units { get; } = new Dictionary<byte, LoaderUnit> { { 0, new LoaderUnit() } };

        /// <summary> reads frames from the line and answers them </summary>
        public void Serve(PseudoTerminal line)
        {
            while (true)
            {
                if (line.ReadByte() != 0x5E)
                    continue;
                byte[] length = line.Read(2);
                byte[] frame = new byte[] { 0x5E }.Concat(length).Concat(line.Read(length[0] << 8 | length[1])).ToArray();
                byte[] answer = Answer(frame);
                if (answer != null)
                    line.Write(answer);
            }
        }

        /// <summary> the answer frame to a whole frame, null when the unit addressed is not there </summary>
        public byte[] Answer(byte[] frame)
        {
            int end = frame.Length - (crc ? 2 : 0);
            // the gateway's units are 1, 3 to 7; 2 is the start command of the control unit
            byte gateway = frame[3] >= 1 && frame[3] <= 7 && frame[3] != 2 ? frame[3] : (byte)0;
            var request = new ArraySegment<byte>(frame, gateway == 0 ? 3 : 4, end - (gateway == 0 ? 3 : 4)).ToArray();
            if (!Units.TryGetValue(gateway, out LoaderUnit unit))
                return null;
            byte[] reply = crc && !Crc(frame, end).SequenceEqual(frame.Skip(end)) ? new[] { Nack } : unit.Answer(request, gateway);
            var answer = new List<byte> { 0x5E, 0, 0 };
            if (gateway != 0)
                answer.Add(gateway);
            answer.AddRange(reply);
            int length = answer.Count - 3 + (crc ? 2 : 0);
            answer[1] = (byte)(length >> 8);
            answer[2] = (byte)length;
            if (crc)
                answer.AddRange(Crc(answer.ToArray(), answer.Count));
            return answer.ToArray();
        }

        private static byte[] Crc(byte[] data, int count)
        {
            int value = 0;
            foreach (byte b in data.Take(count))
            {
                value ^= b;
                for (int bit = 0; bit < 8; bit++)
                    value = (value >> 1) ^ ((value & 1) * 0xA001);
            }
            return new[] { (byte)value, (byte)(value >> 8) };
        }
    }

    /// <summary> one unit in its boot loader: its memory, internal and external flash </summary>
    public class LoaderUnit
    {
        private const byte Ack = 0xA0, Nack = 0xA1;
        private List<byte> writing;

        public string Ekz { get; set; } = string.Empty;

        /// <summary> where the loader, hardware, firmware and extended firmware information stand in Memory </summary>
        public uint[] InfoAddresses { get; set; } = new uint[4];

        public byte[] Memory { get; } = new byte[0x10000];
        public byte LastError { get; set; }
        public List<byte> InternalFlash { get; } = new List<byte>();
        public List<byte> ExternalFlash { get; } = new List<byte>();
        public int Erasures { get; private set; }
        public int Restarts { get; private set; }

        /// <summary> the answer to a command with its data; unknown commands get NACK </summary>
        internal byte[] Answer(byte[] request, byte gateway)
        {
            byte[] data = request.Skip(1).ToArray();
            switch (request[0])
            {
                case 0x02: return new[] { Ack };
                case 0x1A: return new byte[] { 0xB3, LastError };
                case 0x18: return new byte[] { 0xB0 }.Concat(Encoding.ASCII.GetBytes(Ekz)).ToArray();
                case 0x1D: return new byte[] { 0xB5 }.Concat(InfoAddresses.Take(gateway == 0 ? 4 : 3).SelectMany(BitConverter.GetBytes)).ToArray();
                case 0x1B:
                    uint address = BitConverter.ToUInt32(data, 0);
                    int count = data[4] << 24 | data[5] << 16 | data[6] << 8 | data[7];
                    return new byte[] { 0xB4 }.Concat(Memory.Skip((int)address).Take(count)).ToArray();
                case 0x31: return Erase(InternalFlash);
                case 0x41: return Erase(ExternalFlash);
                case 0x36: writing = InternalFlash; return new[] { Ack };
                case 0x46: writing = ExternalFlash; return new[] { Ack };
                case 0x35:
                case 0x45:
                    writing?.AddRange(data);
                    return new[] { writing == null ? Nack : Ack };
                case 0x37:
                case 0x47:
                    bool open = writing != null;
                    writing = null;
                    return new[] { open ? Ack : Nack };
                case 0x19: return new byte[] { 0xB2, CheckFirmware() };
                case 0x61: Restarts++; return new[] { Ack };
                default: return new[] { Nack };
            }
        }

        /// <summary> 0 when the internal flash holds a firmware, its load unit information with the magic 1A2B3C4D at 0x200; else 21 </summary>
        private byte CheckFirmware()
        {
            return InternalFlash.Count >= 0x204 && BitConverter.ToUInt32(InternalFlash.Skip(0x200).Take(4).ToArray(), 0) == 0x1A2B3C4D ? (byte)0 : (byte)21;
        }

        private byte[] Erase(List<byte> flash)
        {
            flash.Clear();
            Erasures++;
            return new[] { Ack };
        }
    }
}
