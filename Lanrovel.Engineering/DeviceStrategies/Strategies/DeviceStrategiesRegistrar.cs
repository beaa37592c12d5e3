using System;
using System.Collections.Generic;
using Engineering.ComponentModel.DeviceStrategies;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.DeviceStrategies.Strategies
{
    /// <summary>
    /// The registrar of the device strategies common to all devices, and the base of the family
    /// registrars: the repository holds no strategy of these, so each registers none.
    /// </summary>
    public class DeviceStrategiesRegistrar : IDeviceStrategiesRegistrar
    {
        public virtual IEnumerable<Type> GetStrategyTypes(IDevice device)
        {
            return Type.EmptyTypes;
        }
    }
}
