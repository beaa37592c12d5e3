namespace Lanrovel.Engineering.Parameter.Contracts.Model
{
    /// <summary>A parameter of one device, as its device description defines it.</summary>
    public interface IParameter
    {
        ParameterId Id { get; }

        string FullName { get; }

        ParameterAttributes Attributes { get; }

        /// <summary>The value range: an <see cref="ILinearValue"/>, an <see cref="IAllowedValueList"/>, or null.</summary>
        object Option { get; }
    }
}
