using System;
using Lanrovel.Engineering.Firmware.Contracts.Strategies;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>The download errors that values of a device's status parameters stand for.</summary>
    internal class DeviceParameterErrorLookUp
    {
        public FirmwareDownloadError GetErrorForParameterSelectListValue(int code, int subCode, int value) => throw new NotImplementedException();
    }
}
