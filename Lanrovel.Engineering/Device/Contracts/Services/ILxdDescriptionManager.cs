using Lanrovel.Engineering.Ldp;
using Lanrovel.Engineering.Lxd.Common;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device.Contracts.Services
{
    /// <summary>The full content of the descriptions; null where none is found for the type.</summary>
    public interface ILxdDescriptionManager
    {
        LXDDevice GetLxd(IDevice device);

        LXD GetLxd(IDeviceDescription deviceDescription);

        LXDDeviceModuleBase GetLxd(IDeviceModule deviceModule);

        LDP GetLdp(IDescription description);
    }
}
