using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device.Contracts.Services
{
    /// <summary>The descriptions of devices and modules; null where none is found for the type.</summary>
    public interface IDescriptionManager
    {
        IDeviceDescription GetDescription(IDevice device);

        IDeviceModuleDescription GetDescription(IDeviceModule deviceModule);
    }
}
