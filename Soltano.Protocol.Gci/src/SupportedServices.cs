using System.Collections.Generic;

namespace Soltano.Protocol.Gci
{
    /// <summary>
    /// The GCI services and addressing of a device. The Get Supported Services response sets bit n
    /// of P1 for each supported service id n, and in P2 bit 0 for index addressing and bit 1 for a
    /// 64-bit device.
    /// </summary>
    public class SupportedServices
    {
        public bool ParReadBlkSupported { get; set; }
        public bool ParWriteBlkSupported { get; set; }
        public bool ParReadBlkVarSupported { get; set; }
        public bool ParWriteBlkVarSupported { get; set; }
        public bool IsIdxDevice { get; set; }
        public bool Is64BitDevice { get; set; }

        public SupportedServices(bool parReadBlk, bool parWriteBlk, bool parReadBlkVar, bool parWriteBlkVar, bool isIdxDevice, bool is64BitDevice)
        {
            ParReadBlkSupported = parReadBlk;
            ParWriteBlkSupported = parWriteBlk;
            ParReadBlkVarSupported = parReadBlkVar;
            ParWriteBlkVarSupported = parWriteBlkVar;
            IsIdxDevice = isIdxDevice;
            Is64BitDevice = is64BitDevice;
        }

        /// <param name="p1P4">P1 to P4 of the Get Supported Services response</param>
        public SupportedServices(List<uint> p1P4)
            : this(Has(p1P4[0], GciSvcId.ParRDBlk), Has(p1P4[0], GciSvcId.ParWRBlk), Has(p1P4[0], GciSvcId.ParRDBlkVar),
                   Has(p1P4[0], GciSvcId.ParWRBlkVar), (p1P4[1] & 1) != 0, (p1P4[1] & 2) != 0)
        {
        }

        public override string ToString() =>
            $"RdBlk={ParReadBlkSupported} WrBlk={ParWriteBlkSupported} RdBlkVar={ParReadBlkVarSupported} " +
            $"WrBlkVar={ParWriteBlkVarSupported} Idx={IsIdxDevice} 64Bit={Is64BitDevice}";

        private static bool Has(uint services, GciSvcId svcId) => (services & (1u << (int)svcId)) != 0;
    }
}
