namespace Lanrovel.Engineering.Parameter.Contracts.Model
{
    /// <summary>A parameter that the device description gives by code.</summary>
    public interface ICodeParameter : IParameter
    {
        int Code { get; }
    }
}
