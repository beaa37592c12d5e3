namespace Soltano.Protocol.Gci
{
    /// <summary> GCI service ids (byte 1 of the header) </summary>
    public enum GciSvcId : byte
    {
        ParRD = 0x01,
        ParWR = 0x02,
        ParRDBlk = 0x03,
        ParWRBlk = 0x04,
        ParRDBlkVar = 0x05,
        ParWRBlkVar = 0x06,
        GetSegmSize = 0x10,
        GetSuppSvc = 0x11,
    }
}
