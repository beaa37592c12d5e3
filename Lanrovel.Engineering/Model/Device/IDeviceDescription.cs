using Lanrovel.Model.Device.Identification;

namespace Lanrovel.Model.Device
{
    /// <summary>The description of a device type.</summary>
    public interface IDeviceDescription : IDescription
    {
        IDeviceIdentity Identity { get; }
    }
}
