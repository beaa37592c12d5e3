/*
 * Implements the wizard's preparation page around a PreparationControl, and holds the firmware,
 * connection and download settings that MyWizardController copies from page to page. On showing,
 * it enables Back, clears ShowNextButton and fills the control's grid from Firmware; on hiding, it
 * lets the control persist its input. It can display a warning and raise PageEnabledStateChanged
 * to ask the controller to enable or disable another page.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Gui.Wizard;
using Lanrovel.OSLoader.Contracts;
using Lanrovel.OSLoader.Properties;

namespace Lanrovel.OSLoader
{
    internal class PreparationCommunication : IDefaultWizardEntry, IMyWizardEntry, IDisposable
    {
        private PreparationControl _wizardControl;
        public string NavigationText { get; } = Resources.Wizard_Page_Tag_Preparation;
        /// <summary>
        /// OverWriteVersion and AutomaticMode start true and are copied to later pages by the
        /// controller's hand-over.
        /// </summary>
        public bool OverWriteVersion { get; set; } = true;
        public bool AutomaticMode { get; set; } = true;

        public PreparationCommunication()
        {
            _wizardControl = new PreparationControl(this);
        }

        public Control WizardControl => _wizardControl;

        public void BeforeShow()
        {
        }

        public void AfterShow()
        {
            ShowBackButton = true;
            ShowNextButton = false;
            _wizardControl.SetupDataGridView(Firmware);
        }

        public void BeforeHide()
        {
            _wizardControl.PersistDataByNext();
        }

        public void AfterHide()
        {
        }

        public void Cancel()
        {
            // Cancelling on this page exits the whole Windows Forms application.
            System.Windows.Forms.Application.Exit();
        }

        public void Finish()
        {
        }

        public bool ShowBackButton { get; set; }
        public bool ShowNextButton { get; set; }
        public bool ShowBackToStartButton { get; set; }
        /// <summary>
        /// The type name equals the controller's PreparationCommunication page constant, so Next
        /// runs its ping check when leaving this page.
        /// </summary>
        public string Identifier => GetType().Name;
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
        public Credentials Credentials { get; set; }
        public bool MultiDownload { get; set; }

        public void ShowWarning(string message)
        {
            _wizardControl.ShowWarningMessageForFileSystemFolder(message);
        }

        public void SwitchNavigationPage(bool enable, string pageDefine)
        {
            // The controller handles this by setting Enabled on the entry whose Identifier is
            // pageDefine and switching that page's state in the wizard; nothing happens when no
            // handler is attached.
            PageEnabledStateChanged?.Invoke(enable, pageDefine);
        }

        public void Dispose()
        {
            // Setting the control to null below makes repeated Dispose calls do nothing.
            if (_wizardControl == null)
            {
                return;
            }

            _wizardControl.Dispose();
            _wizardControl = null;
        }
    }
}
