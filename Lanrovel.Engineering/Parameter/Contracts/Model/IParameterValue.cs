namespace Lanrovel.Engineering.Parameter.Contracts.Model
{
    /// <summary>A value of a parameter.</summary>
    public interface IParameterValue
    {
        IParameter Parameter { get; }

        /// <summary>The value, of the parameter's data type.</summary>
        object Value { get; }

        /// <summary>The value as the device holds it.</summary>
        object DeviceValue { get; }

        /// <summary>Whether the value is of the parameter's data type and within its range.</summary>
        bool IsValid { get; }

        /// <summary>Whether the value was read from or written to the device.</summary>
        bool IsVerified { get; }

        /// <summary>The value as text: its allowed-value text where the parameter lists one.</summary>
        string ValueText { get; }

        /// <summary>Less than, equal to or greater than zero as this value is less than, equal to or greater than the other.</summary>
        int Compare(IParameterValue other);
    }
}
