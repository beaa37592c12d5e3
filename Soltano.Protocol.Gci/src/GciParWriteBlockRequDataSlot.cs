using System;
using Soltano.Driver.Common;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;

namespace Soltano.Protocol.Gci
{
    /// <summary>
    /// An 8-byte slot of a Parameter Write Block request: index (2 bytes), subindex, size of the
    /// value, then the value in up to 4 bytes. Error tells why a value does not fit.
    /// </summary>
    public class GciParWriteBlockRequDataSlot
    {
        public uint Error { get; }
        public byte[] SlotBytes { get; } = new byte[8];

        public GciParWriteBlockRequDataSlot(DrvWriteParameterRequest request, ushort index)
        {
            var value = DriverHelper.ObjToByteList(request.Value, request.Parameter.DataType);
            Error = value.Failed ? value.ErrorCode : value.List.Count > 4 ? LSD.WriteGtVTSgSz : LSD.Good;
            if (Error != LSD.Good)
                return;
            BitConverter.GetBytes(index).CopyTo(SlotBytes, 0);
            SlotBytes[2] = request.Parameter.SubIndex;
            SlotBytes[3] = (byte)value.List.Count;
            value.List.CopyTo(SlotBytes, 4);
        }
    }
}
