using System;
using System.Collections.Generic;
using System.Globalization;
using Lanrovel.Engineering.Parameter.Contracts.Model;

namespace Lanrovel.Implementations.Device
{
    /// <summary>A parameter as a device description defines it: address, data type, access and range.</summary>
    internal sealed class ParameterDefinition
    {
        public ParameterId Id { get; set; }

        public string Name { get; set; }

        /// <summary>The .NET type of the values (Byte, UInt16, Int32, Double, String, ...).</summary>
        public Type DataType { get; set; }

        public ParameterAttributes Attributes { get; set; }

        /// <summary>The lowest and highest value; null where the description gives none.</summary>
        public object Minimum { get; set; }

        public object Maximum { get; set; }

        /// <summary>The value of an offline device that nothing has written yet; null where none.</summary>
        public object Default { get; set; }

        /// <summary>The values the parameter may take, with their texts; empty where any value in range is allowed.</summary>
        public IList<KeyValuePair<object, string>> AllowedValues { get; } = new List<KeyValuePair<object, string>>();

        /// <summary>Whether the object at the parameter's index is an array.</summary>
        public bool IsArrayElement { get; set; }

        /// <summary>
        /// The value in the data type: numbers and text (integers also as 0x-hex) are converted with
        /// the invariant culture; throws where that is not possible.
        /// </summary>
        public object Convert(object value)
        {
            if (value is string text && text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && this.DataType != typeof(string))
            {
                value = ulong.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            return System.Convert.ChangeType(value, this.DataType, CultureInfo.InvariantCulture);
        }

        /// <summary>Whether a value of the data type lies within the range and is one of the allowed values.</summary>
        public bool IsInRange(object value)
        {
            if (this.DataType == typeof(string) || value is bool)
            {
                return true;
            }

            double number = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if ((this.Minimum != null && number < System.Convert.ToDouble(this.Minimum, CultureInfo.InvariantCulture)) ||
                (this.Maximum != null && number > System.Convert.ToDouble(this.Maximum, CultureInfo.InvariantCulture)))
            {
                return false;
            }

            return this.AllowedValues.Count == 0 || ((List<KeyValuePair<object, string>>)this.AllowedValues).Exists(allowed => allowed.Key.Equals(value));
        }
    }
}
