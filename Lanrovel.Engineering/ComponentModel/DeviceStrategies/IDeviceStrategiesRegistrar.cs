using System;
using System.Collections.Generic;
using Lanrovel.Model.Device;

namespace Engineering.ComponentModel.DeviceStrategies
{
    /// <summary>
    /// Hands the device strategy manager the strategy classes of one device family.
    /// </summary>
    public interface IDeviceStrategiesRegistrar
    {
        /// <summary>
        /// The strategy classes of this family that serve the device, in the order they are asked
        /// for; empty when the device is not of this family.
        /// </summary>
        IEnumerable<Type> GetStrategyTypes(IDevice device);
    }
}
