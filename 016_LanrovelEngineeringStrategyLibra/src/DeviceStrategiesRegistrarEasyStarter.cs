using System;
using System.Collections.Generic;
using Engineering.ComponentModel.DeviceStrategies;
using Lanrovel.Engineering.StrategyLibrary.EASYStarter.Downloads;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.StrategyLibrary.EASYStarter
{
    /// <summary>
    /// The device strategies of the EASY Starter strategy library: the two Lforce-files downloads,
    /// offered to every device; each tells by its own support check whether it serves the device.
    /// </summary>
    public class DeviceStrategiesRegistrarEasyStarter : IDeviceStrategiesRegistrar
    {
        public IEnumerable<Type> GetStrategyTypes(IDevice device)
        {
            return new[] { typeof(LforceFilesDownloadPlc), typeof(MotecLdaDownload) };
        }
    }
}
