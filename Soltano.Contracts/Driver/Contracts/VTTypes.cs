namespace Soltano.Driver.Contracts
{
    /// <summary>
    /// Data types of parameter values, numbered as COM VARENUM (VT_I4 = 3, VT_BSTR = 8, ...; an
    /// octet string is VT_ARRAY | VT_UI1). The parts name the same type in three ways: CANopen-like
    /// (INT8, VISIBLE_STRING), IEC-like (SINT, DINT) and framework names (Int8, Real32).
    /// </summary>
    public enum VTTypes : ushort
    {
        INT16 = 2,
        INT32 = 3,
        FLOAT32 = 4,
        FLOAT64 = 5,
        VISIBLE_STRING = 8,
        BOOLEAN = 11,
        INT8 = 16,
        UINT8 = 17,
        UINT16 = 18,
        UINT32 = 19,
        INT64 = 20,
        UINT64 = 21,
        /// <summary> zero-terminated string (VT_LPSTR) </summary>
        CSTRING = 30,
        /// <summary> multi-byte string (VT_LPWSTR) </summary>
        MSTRING = 31,
        OCTET_STRING = 0x2011,

        BOOL = BOOLEAN,
        SINT = INT8,
        USINT = UINT8,
        INT = INT16,
        DINT = INT32,
        UDINT = UINT32,
        /// <summary>
        /// a visible string of fixed size, which the GCI block access counts among the fixed-size
        /// types; no parameter here has it (VT_ILLEGAL), so a VISIBLE_STRING is never put into a block
        /// </summary>
        VISSTRING = 0xFFFF,
        VTSTRING = OCTET_STRING,

        Boolean = BOOLEAN,
        Int8 = INT8,
        Unsigned8 = UINT8,
        Int16 = INT16,
        Unsigned16 = UINT16,
        Int32 = INT32,
        Unsigned32 = UINT32,
        Int64 = INT64,
        Unsigned64 = UINT64,
        Real32 = FLOAT32,
        Real64 = FLOAT64,
        String = VISIBLE_STRING,
        VtString = OCTET_STRING,
    }
}
