/*
 * Maps item data types to the CLR types their values carry, so callers can check or convert values
 * without knowing the type in advance.
 */
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;

namespace Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Dynamic.Extensions;

/// <summary>
/// Scalar types map one to one. Every type at or above ArrayOfByte is read as an array: its element
/// type is the scalar with the same offset from Byte as this type has from ArrayOfByte, so
/// ArrayOfByte itself gives byte[]. Any other value, including Undefined, gives object.
/// </summary>
public static class ItemDataTypeExtensions
{
    /// <summary>
    /// The CLR type of values of this data type; arrays are arrays of the element type.
    /// </summary>
    public static Type ToClrType(this ItemDataType dataType) => dataType switch
    {
        ItemDataType.Byte => typeof(byte),
        ItemDataType.Sbyte => typeof(sbyte),
        ItemDataType.Short => typeof(short),
        ItemDataType.Ushort => typeof(ushort),
        ItemDataType.Int => typeof(int),
        ItemDataType.Uint => typeof(uint),
        ItemDataType.Long => typeof(long),
        ItemDataType.Ulong => typeof(ulong),
        ItemDataType.Float => typeof(float),
        ItemDataType.Double => typeof(double),
        ItemDataType.Decimal => typeof(decimal),
        ItemDataType.Char => typeof(char),
        ItemDataType.Bool => typeof(bool),
        ItemDataType.String => typeof(string),
        ItemDataType.DateTime => typeof(DateTime),
        >= ItemDataType.ArrayOfByte => (dataType - ItemDataType.ArrayOfByte + ItemDataType.Byte).ToClrType().MakeArrayType(),
        _ => typeof(object)
    };
}
