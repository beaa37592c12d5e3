using System.Collections.Generic;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Strategies;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>
    /// A firmware download to a 9400 over the diagnosis adapter, that CommunicationHelper.GetFirmwareDownloadStrategy
    /// hands out. The repository holds no boot protocol of the 9400, so its transfer is not written.
    /// </summary>
    public class FirmwareDownload9400 : IFirmwareDownload
    {
        public event ProgressLimitsChangedEventHandler ProgressLimitsChanged;

        public event ProgressChangedFirmwareEventHandler ProgressChanged;

        public event NewMessageEventHandler NewMsg;

        public bool UsesBootLoaderCommunication => true;

        public uint DownloadProgress => 0;

        public IMessageHandler Message => null;

        public int LastError => 0;

        /// <summary>False, with the reason in the log.</summary>
        public bool Download(IFirmware firmware, Dictionary<string, int> timeouts, Credentials credentials = null)
        {
            FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(12, "The repository holds no boot protocol of the 9400", 0);
            return false;
        }

        public bool Disconnect() => true;
    }
}
