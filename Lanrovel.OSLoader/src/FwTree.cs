/*
 * Firmware-selection wizard page: it builds a SelectFirmwareControl bound to itself, shows the
 * Back and Next buttons once displayed, persists the selection only when left through Next, and
 * exits the application on Cancel. Besides the wizard plumbing, it carries the download settings
 * (firmware, connections, communication settings, credentials) as plain properties.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Gui.Wizard;
using Lanrovel.OSLoader.Contracts;
using Lanrovel.OSLoader.Properties;

namespace Lanrovel.OSLoader
{
    internal class FwTree : IDefaultWizardEntry, IMyWizardEntry
    {
        private readonly string navigationText = Resources.Wizard_Page_Tag_Firmware_selection;

        private SelectFirmwareControl wizardControl;

        /// <summary>
        /// Both modes start enabled on a new page.
        /// </summary>
        public bool OverWriteVersion { get; set; } = true;
        public bool AutomaticMode { get; set; } = true;

        public FwTree()
        {
            // The control receives this entry and lives as long as the page, until Dispose
            // releases it.
            wizardControl = new SelectFirmwareControl(this);
        }

        public string NavigationText
        {
            get { return navigationText;}
        }

        public Control WizardControl
        {
            get { return wizardControl; }
        }

        public void BeforeShow()
        {
        }

        public void AfterShow()
        {
            ShowBackButton = true;
            ShowNextButton = true;
        }

        public void BeforeHide()
        {
            // PersistDataByNext runs only when the page is left forward; leaving it any other way
            // skips it.
            if (Next)
            {
                SelectFirmwareControl.PersistDataByNext();
            }
        }

        public void AfterHide()
        {
        }

        public void Cancel()
        {
            // Cancel on this page ends the whole application, not just the wizard.
            Application.Exit();
        }

        public void Finish()
        {
            
        }

        public bool ShowBackButton { get; set; }
        public bool ShowNextButton { get; set; }
        public bool ShowBackToStartButton { get; set; }

        public string Identifier
        {
            // Gives the runtime class name, so FwTree here, or the subclass name when derived.
            get { return GetType().Name; }
        }

        #region IMyWizardEntry Members

        public bool Enabled { get; set; }

        public event PageEnabledStateChangedEventHandler PageEnabledStateChanged;
        public bool Next { get; set; }
        public IFirmware Firmware { get; set; }
        public List<ConnectionId> ConnectionIds { get; set; }
        public object CommSetting1 { get; set; }
        public object CommSetting2 { get; set; }
        public object CommSetting3 { get; set; }
        public object CommSetting4 { get; set; }
        public string DownloadConnection { get; set; }
        public Lanrovel.Engineering.Communication.Contracts.Model.Credentials Credentials { get; set; }
        public bool MultiDownload { get; set; }

        public void Dispose()
        {
            // Clearing the field makes a second Dispose call do nothing.
            if (wizardControl != null)
            {
                wizardControl.Dispose();
                wizardControl = null;
            }
        }
        #endregion
    }
}
