namespace Soltano.Protocol.Gci
{
    /// <summary> GCI data types (byte 2 of P0), numbered as the CANopen data types where these have one </summary>
    public enum GciTypes : byte
    {
        Integer8 = 0x02,
        Integer16 = 0x03,
        Integer32 = 0x04,
        Unsigned8 = 0x05,
        Unsigned16 = 0x06,
        Unsigned32 = 0x07,
        FloatingPoint = 0x08,
        VisibleString = 0x09,
        OctetString = 0x0A,
        FloatingPoint64 = 0x11,
        Integer64 = 0x15,
        Unsigned64 = 0x1B,
        Bitfield8 = 0x30,
        Bitfield16 = 0x31,
        Bitfield32 = 0x32,
        Fixpoint16 = 0x33,
        Fixpoint32 = 0x34,
    }
}
