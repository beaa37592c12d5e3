using System;

namespace Soltano.Protocol.Gci
{
    /// <summary>
    /// An 8-byte slot of a Read or Write Block response: index (2 bytes), subindex, size of the
    /// value with 0x80 set on error, then 4 bytes holding the value or the error code.
    /// </summary>
    public class GciParReadBlockRespDataSlot
    {
        private readonly byte[] _slot;

        public GciParReadBlockRespDataSlot(byte[] slot)
        {
            _slot = slot;
        }

        public ushort Index => BitConverter.ToUInt16(_slot, 0);
        public byte SubIndex => _slot[2];
        public byte SizeAndErrorFlag => _slot[3];
        public uint DataError => BitConverter.ToUInt32(_slot, 4);
        public sbyte DataSByte => (sbyte)_slot[4];
        public byte DataByte => _slot[4];
        public short DataShort => BitConverter.ToInt16(_slot, 4);
        public ushort DataUShort => BitConverter.ToUInt16(_slot, 4);
        public int DataInt => BitConverter.ToInt32(_slot, 4);
        public uint DataUInt => BitConverter.ToUInt32(_slot, 4);
        public float DataFloat => BitConverter.ToSingle(_slot, 4);
        public bool DataBool => _slot[4] != 0;
    }
}
