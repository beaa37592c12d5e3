using System.Collections.Generic;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device.Contracts.Services
{
    /// <summary>The slots of devices and the modules in them, as their descriptions give them.</summary>
    public interface IDeviceModuleManager
    {
        ReadOnlyCollection<ISlot> GetSlots(IDevice device);

        /// <summary>The module in the slot, or null when the slot is empty.</summary>
        IDeviceModule GetDeviceModule(ISlot slot);

        IEnumerable<IDeviceModule> GetDeviceModules(IDevice device);

        ISlot GetSlot(IDeviceModule deviceModule);
    }
}
