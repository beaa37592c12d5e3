/*
 * A parameter value with its validity and verification flags, displayed through the parameter's
 * allowed value texts where one matches.
 */
using System;
using System.Globalization;
using System.Linq;
using Lanrovel.Engineering.Parameter.Contracts.Model;

namespace Lanrovel.Implementations.Parameter
{
    /// <summary>A value of a parameter; the device holds it as it is, so value and device value are one.</summary>
    internal sealed class ParameterValue : IParameterValue
    {
        public ParameterValue(IParameter parameter, object value, bool isValid, bool isVerified)
        {
            this.Parameter = parameter;
            this.Value = value;
            this.IsValid = isValid;
            this.IsVerified = isVerified;
        }

        public IParameter Parameter { get; }

        public object Value { get; }

        public object DeviceValue => this.Value;

        public bool IsValid { get; }

        public bool IsVerified { get; }

        public string ValueText
        {
            get
            {
                // Equals on boxed values needs the same type: an int 1 does not match a long 1,
                // and then the plain invariant text is used.
                var allowed = (this.Parameter.Option as IAllowedValueList)?.AllowedValues.FirstOrDefault(entry => entry.Key.Value.Equals(this.Value));
                return allowed?.Value ?? Convert.ToString(this.Value, CultureInfo.InvariantCulture);
            }
        }

        public int Compare(IParameterValue other)
        {
            // Two non-string convertible values compare as doubles, so 10 sorts after 9. Otherwise
            // the invariant texts compare ordinally, where "10" comes before "9" and a null value
            // counts as empty text.
            if (this.Value is IConvertible && !(this.Value is string) && other?.Value is IConvertible && !(other.Value is string))
            {
                return Convert.ToDouble(this.Value, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(other.Value, CultureInfo.InvariantCulture));
            }

            return string.CompareOrdinal(Convert.ToString(this.Value, CultureInfo.InvariantCulture), Convert.ToString(other?.Value, CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return this.ValueText;
        }
    }
}
