using System.Collections.Generic;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Gui.Wizard;

namespace Lanrovel.OSLoader.Contracts
{
    /// <summary>A page of the Firmware Loader's wizard with the download settings it hands to the next.</summary>
    public interface IMyWizardEntry : IDefaultWizardEntry
    {
        string Identifier { get; }

        bool Enabled { get; set; }

        event PageEnabledStateChangedEventHandler PageEnabledStateChanged;

        /// <summary>True when the page was left or shown by the Next button.</summary>
        bool Next { get; set; }

        IFirmware Firmware { get; set; }

        List<ConnectionId> ConnectionIds { get; set; }

        object CommSetting1 { get; set; }

        object CommSetting2 { get; set; }

        object CommSetting3 { get; set; }

        object CommSetting4 { get; set; }

        string DownloadConnection { get; set; }

        Credentials Credentials { get; set; }

        bool MultiDownload { get; set; }

        bool OverWriteVersion { get; set; }

        bool AutomaticMode { get; set; }
    }
}
