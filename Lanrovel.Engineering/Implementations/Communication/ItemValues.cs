/*
 * Converts a value to the .NET type of an item data type using invariant culture, so the text
 * "1.5" reads as one and a half on any machine.
 */
using System;
using System.Globalization;
using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Implementations.Communication
{
    /// <summary>The values of device items as the adapters hand them over.</summary>
    public static class ItemValues
    {
        /// <summary>The value as the scalar type the item data type names (Short = Int16, Float = Single ...).</summary>
        public static object ToItemType(object value, ItemDataType itemDataType)
        {
            // Each case uses the Convert method of that type: an out of range value throws
            // OverflowException, e.g. 70000 as Short, and text that does not parse throws
            // FormatException.
            switch (itemDataType)
            {
                case ItemDataType.String:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                case ItemDataType.Short:
                    return Convert.ToInt16(value, CultureInfo.InvariantCulture);
                case ItemDataType.UShort:
                    return Convert.ToUInt16(value, CultureInfo.InvariantCulture);
                case ItemDataType.Int:
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case ItemDataType.UInt:
                    return Convert.ToUInt32(value, CultureInfo.InvariantCulture);
                case ItemDataType.Long:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case ItemDataType.ULong:
                    return Convert.ToUInt64(value, CultureInfo.InvariantCulture);
                case ItemDataType.Float:
                    return Convert.ToSingle(value, CultureInfo.InvariantCulture);
                case ItemDataType.Bool:
                    return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                case ItemDataType.Byte:
                case ItemDataType.SByte:
                case ItemDataType.Double:
                case ItemDataType.Char:
                case ItemDataType.DateTime:
                    // These five enum names equal TypeCode member names, so parsing the name gives
                    // the TypeCode, e.g. Double gives TypeCode.Double and ChangeType returns a
                    // double.
                    return Convert.ChangeType(value, (TypeCode)Enum.Parse(typeof(TypeCode), itemDataType.ToString()), CultureInfo.InvariantCulture);
                default:
                    // Any other data type throws InvalidCastException naming that type.
                    throw new InvalidCastException($"{itemDataType} is not a scalar type");
            }
        }
    }
}
