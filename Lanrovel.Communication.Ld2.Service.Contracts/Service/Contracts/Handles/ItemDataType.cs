namespace Lanrovel.Communication.Ld2.Service.Contracts.Handles;

/// <summary>
/// Data type of an item and of a device parameter; the values are those of the protocol's item data type.
/// </summary>
public enum ItemDataType
{
    Undefined,
    Byte,
    Sbyte,
    Short,
    Ushort,
    Int,
    Uint,
    Long,
    Ulong,
    Float,
    Double,
    Decimal,
    Char,
    Bool,
    String,
    DateTime,
    ArrayOfByte,
    ArrayOfSbyte,
    ArrayOfShort,
    ArrayOfUshort,
    ArrayOfInt,
    ArrayOfUint,
    ArrayOfLong,
    ArrayOfUlong,
    ArrayOfFloat,
    ArrayOfDouble,
    ArrayOfDecimal,
    ArrayOfChar,
    ArrayOfBool,
    ArrayOfString,
    ArrayOfDateTime
}
