using Lanrovel.Engineering.Firmware.Contracts.Strategies;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>The download errors that values of a device's status parameters stand for.</summary>
    internal class DeviceParameterErrorLookUp
    {
        /// <summary>
        /// The download error a value of the parameter's select list names; NoError for a value it
        /// does not list. The repository holds no device's select list, so every value is unlisted
        /// and the caller reports its general programming error.
        /// </summary>
        public FirmwareDownloadError GetErrorForParameterSelectListValue(int code, int subCode, int value) => FirmwareDownloadError.NoError;
    }
}
