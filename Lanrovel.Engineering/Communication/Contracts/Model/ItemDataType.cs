namespace Lanrovel.Engineering.Communication.Contracts.Model
{
    /// <summary>Data type of a device item (a code or an index of a device).</summary>
    public enum ItemDataType
    {
        String,
        STRINGARRAY,
        Byte,
        SByte,
        Short,
        UShort,
        Int,
        UInt,
        Long,
        ULong,
        Float,
        Double,
        Char,
        Bool,
        DateTime,
        ArrayOfByte,
        ArrayOfSByte,
        ArrayOfShort,
        ArrayOfUShort,
        ArrayOfInt,
        ArrayOfUInt,
        ArrayOfLong,
        ArrayOfULong,
        ArrayOfFloat,
        ArrayOfDouble,
        ArrayOfDecimal,
        ArrayOfBool,
        ArrayOfDateTime,
    }
}
