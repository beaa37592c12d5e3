using System;
using System.Collections.Generic;
using Engineering.ComponentModel.DeviceStrategies;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.StrategyLibrary.EASYStarter.Downloads;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.StrategyLibrary.EASYStarter
{
    /// <summary>
    /// The device strategies of the EASY Starter strategy library: the i-series Motec drives (encoded types
    /// IOFW67 and IOFW68) take device applications (LDA) through their own connection, every other
    /// device its Lforce project files over FTP.
    /// </summary>
    public class DeviceStrategiesRegistrarEasyStarter : IDeviceStrategiesRegistrar
    {
        public IEnumerable<Type> GetStrategyTypes(IDevice device)
        {
            string encodedType = SystemManager.GetService<ILxdDescriptionManager>()?.GetLxd(device)?.Identity.LanrovelSoftwareIdentification.EncodedType ?? string.Empty;
            return encodedType.StartsWith("IOFW67", StringComparison.Ordinal) || encodedType.StartsWith("IOFW68", StringComparison.Ordinal)
                ? new[] { typeof(MotecLdaDownload) }
                : new[] { typeof(LforceFilesDownloadPlc) };
        }
    }
}
