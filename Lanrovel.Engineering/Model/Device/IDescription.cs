namespace Lanrovel.Model.Device
{
    /// <summary>The description of a device or module type.</summary>
    public interface IDescription
    {
        string Name { get; }
    }
}
