using Lanrovel.Model.Device.Identification;

namespace Lanrovel.Model.Device
{
    /// <summary>The description of a module type.</summary>
    public interface IDeviceModuleDescription : IDescription
    {
        IDeviceIdentity Identity { get; }
    }
}
