using System.Collections.Generic;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Model;

namespace Lanrovel.Engineering.Firmware.Contracts.Strategies
{
    /// <summary>
    /// A way to load a firmware into a device. It reports progress and messages while
    /// <see cref="Download"/> runs.
    /// </summary>
    public interface IFirmwareDownload
    {
        bool UsesBootLoaderCommunication { get; }

        event ProgressLimitsChangedEventHandler ProgressLimitsChanged;

        event ProgressChangedFirmwareEventHandler ProgressChanged;

        event NewMessageEventHandler NewMsg;

        uint DownloadProgress { get; }

        IMessageHandler Message { get; }

        int LastError { get; }

        bool Download(IFirmware firmware, Dictionary<string, int> timeouts, Credentials credentials = null);

        bool Disconnect();
    }
}
