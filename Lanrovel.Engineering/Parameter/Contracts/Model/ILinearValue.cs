namespace Lanrovel.Engineering.Parameter.Contracts.Model
{
    /// <summary>A value range given by its limits.</summary>
    public interface ILinearValue
    {
        IParameterValue HighLimit { get; }
    }
}
