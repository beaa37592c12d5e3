namespace Lanrovel.Engineering.Communication.Contracts.Model
{
    /// <summary>The address and data type of a value of a device, made by a communication adapter.</summary>
    public interface IItemDefinition
    {
    }
}
