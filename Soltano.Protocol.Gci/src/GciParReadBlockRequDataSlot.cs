using System;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;

namespace Soltano.Protocol.Gci
{
    /// <summary> A 4-byte slot of a Parameter Read Block request: index (2 bytes), subindex, size of the value in bytes. </summary>
    public class GciParReadBlockRequDataSlot
    {
        public uint Error { get; } = LSD.Good;
        public byte[] SlotBytes { get; } = new byte[4];

        public GciParReadBlockRequDataSlot(DrvParameter parameter, ushort index)
        {
            BitConverter.GetBytes(index).CopyTo(SlotBytes, 0);
            SlotBytes[2] = parameter.SubIndex;
            SlotBytes[3] = GciService.GetSizeByVt(parameter.DataType);
        }
    }
}
