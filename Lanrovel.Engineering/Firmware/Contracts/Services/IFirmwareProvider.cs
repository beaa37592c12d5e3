using System.Collections.Generic;
using Lanrovel.Engineering.Firmware.Contracts.Model;

namespace Lanrovel.Engineering.Firmware.Contracts.Services
{
    /// <summary>
    /// Opens firmware files and knows, for each kind of firmware, the device codes to read or write
    /// and the communication channels that reach the device.
    /// </summary>
    public interface IFirmwareProvider
    {
        /// <summary>Opens a firmware (.lfw) file; null when it is no firmware file.</summary>
        IFirmware OpenFirmware(string lfwFile);

        ReadOnlyCollection<IRawCodeDescription> GetInfoCodeSequence(IFirmware firmware, string communicationType);

        ReadOnlyCollection<IRawCodeDescription> GetHardwarePlatformSequence(IFirmwareiX00 firmware);

        ReadOnlyCollection<string> GetCommunicationChannelName(IFirmware firmware, string communicationType);

        ReadOnlyCollection<IRawCodeDescription> GetOpticalTrackingCodeSequence(IFirmware firmware, bool activate);

        IDictionary<string, IRawCodeDescription> GetSetOfControlCodes(IFirmware firmware, string name, string alternativeName);
    }
}
