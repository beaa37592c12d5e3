// Stands in for a GlobalDrive controller on a COM port, from its reset by DTR on: the boot ROM
// answers the byte 0 with the CPU id and takes the pre-loader, which takes the ex-loader; the
// ex-loader tells the control card and the flash ids, clears the flash, switches the baud rate and
// asks for the blocks of the image one by one, each followed by its 16-bit sum (the ones'
// complement of each byte added up); a block whose sum is wrong is asked for again.
using System;
using System.Linq;

namespace BootLoaders
{
    public class GlobalDriveLoader
    {
        public byte CpuId { get; set; }
        public int PreLoaderSize { get; set; } = 32;
        public int ExLoaderSize { get; set; }
        /// <summary> what the loaders answer when they have taken a loader or cleared the flash </summary>
        public byte Acknowledge { get; set; }
        /// <summary> what the program answers to refuse the control card or a flash id </summary>
        public byte Nak { get; set; }
        /// <summary> the control card's version byte the ex-loader tells (bit 3: version 2); null: not told </summary>
        public byte? ControlCard { get; set; }
        /// <summary> the flash's manufacturer and device ids; null: not told </summary>
        public ushort[] FlashIds { get; set; }
        public byte FlashIdBlock { get; set; }
        public int BlockSize { get; set; }

        public byte[] PreLoader { get; private set; }
        public byte[] ExLoader { get; private set; }
        public int BaudRateIndex { get; private set; }
        public int BlocksAskedAgain { get; private set; }
        /// <summary> the flash, once the last block was taken </summary>
        public byte[] Flash { get; private set; }

        public void Serve(PseudoTerminal line)
        {
            // the boot ROM runs after a reset only: it waits for a 0 that comes after the line dropped
            while (!(line.ReadByte() == 0 && line.HungUp))
            {
            }
            line.Write(CpuId);
            PreLoader = line.Read(PreLoaderSize);
            line.Write(Acknowledge);
            ExLoader = line.Read(ExLoaderSize);
            line.Write(Acknowledge);
            if (ControlCard.HasValue)
            {
                line.Write(ControlCard.Value);
                if (line.ReadByte() == Nak)
                    return;
            }
            foreach (ushort id in FlashIds ?? new ushort[0])
            {
                line.Write(BitConverter.GetBytes(id));
                if (line.ReadByte() == Nak)
                    return;
            }
            line.Write(Acknowledge, FlashIdBlock);
            int blocks = line.ReadByte() | line.ReadByte() << 8;
            BaudRateIndex = line.ReadByte();
            line.Write((byte)BaudRateIndex);
            line.Write(line.ReadByte());
            var flash = new byte[blocks * BlockSize];
            for (int block = 0; block < blocks; block++)
            {
                line.Write(BitConverter.GetBytes((ushort)block));
                byte[] data = line.Read(BlockSize);
                if (BitConverter.ToUInt16(line.Read(2), 0) != (ushort)data.Sum(b => b ^ 0xFFFF))
                {
                    BlocksAskedAgain++;
                    block--;
                    continue;
                }
                data.CopyTo(flash, block * BlockSize);
            }
            Flash = flash;
        }
    }
}
