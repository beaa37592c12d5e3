using System;
using System.Collections.Generic;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Strategies;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>
    /// A firmware download that CommunicationHelper.GetFirmwareDownloadStrategy hands out but whose
    /// transfer is not written yet.
    /// </summary>
    public abstract class UnwrittenFirmwareDownload : IFirmwareDownload
    {
        public event ProgressLimitsChangedEventHandler ProgressLimitsChanged;

        public event ProgressChangedFirmwareEventHandler ProgressChanged;

        public event NewMessageEventHandler NewMsg;

        public bool UsesBootLoaderCommunication => throw new NotImplementedException();

        public uint DownloadProgress => throw new NotImplementedException();

        public IMessageHandler Message => throw new NotImplementedException();

        public int LastError => throw new NotImplementedException();

        public bool Download(IFirmware firmware, Dictionary<string, int> timeouts, Credentials credentials = null) => throw new NotImplementedException();

        public bool Disconnect() => throw new NotImplementedException();
    }
}
