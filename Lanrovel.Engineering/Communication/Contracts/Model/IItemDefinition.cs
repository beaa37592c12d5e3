namespace Lanrovel.Engineering.Communication.Contracts.Model
{
    /// <summary>The address and data type of a value of a device, made by a communication adapter.</summary>
    public interface IItemDefinition
    {
        /// <summary>
        /// Names the value; a parameter's id holds "par_&lt;index&gt;_&lt;subindex&gt;_&lt;type&gt;"
        /// after the connection's part.
        /// </summary>
        string Id { get; }
    }
}
