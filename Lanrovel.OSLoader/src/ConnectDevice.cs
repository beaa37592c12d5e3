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
    /// <summary>
    /// Wizard page to connect a device
    /// </summary>
    internal class ConnectDevice : IDefaultWizardEntry, IMyWizardEntry, IDisposable
    {
        /// <summary>
        /// Owned by this page and released in Dispose. It is null after disposal.
        /// </summary>
        private ConnectDeviceControl wizardControl;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectDevice"/> class.
        /// </summary>
        public ConnectDevice()
        {
            // The control receives this page so it can reach the page's shared state. It is
            // created once per page instance and is reused each time the page is shown, until
            // Dispose.
            this.wizardControl = new ConnectDeviceControl(this);
        }

        #region region IWizardPage members

        /// <summary>
        /// Gets a value indicating the text displayed in the navigation list at left.
        /// </summary>
        /// <value>The text.</value>
        public string NavigationText { get; } = Resources.Wizard_Page_Establish_connection;

        /// <summary>
        /// Gets or sets a value indicating whether [over write version] should be used for next steps or not.
        /// </summary>
        /// <value><c>true</c> if [over write version] should be used for next steps; otherwise, <c>false</c>.</value>
        public bool OverWriteVersion { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether the automatic mode should be used for next steps or not.
        /// </summary>
        /// <value><c>true</c> if the automatic mode should be used for next steps; otherwise, <c>false</c>.</value>
        public bool AutomaticMode { get; set; } = true;

        /// <summary>
        /// Gets the wizard control.
        /// </summary>
        /// <value>The wizard control.</value>
        public Control WizardControl
        {
            // Exposes the same instance every time, so state in the control survives hiding the
            // page and showing it again.
            get { return this.wizardControl; }
        }

        /// <summary>
        /// Invoked before showing the wizard page.
        /// </summary>
        public void BeforeShow()
        {
        }

        /// <summary>
        /// Invoked after the wizard page has been shown.
        /// </summary>
        public void AfterShow()
        {
            // Back is offered while connecting, so the user can leave this page. Leaving that way
            // releases the lock in BeforeHide.
            this.ShowBackButton = true;
            // Next stays hidden when the page appears, so the user cannot move forward before the
            // control has handled the connection attempt.
            this.ShowNextButton = false;
            // The connection is started only after the page is visible. Firmware,
            // DownloadConnection and ConnectionIds are read at this moment, so they must be set
            // before the page is shown.
            this.wizardControl.EstablishConnection(this.Firmware, this.DownloadConnection, this.ConnectionIds);
        }

        /// <summary>
        /// Invoked before hiding the wizard page.
        /// </summary>
        public void BeforeHide()
        {
            //Persist selected values in case Next.
            if (this.Next)
            {
                // Runs only on forward navigation, so values chosen on this page reach later pages
                // only when the user goes on and not when they go back.
                this.wizardControl.PersistDataByNext();
                return;
            }
            // Any hide that is not a forward step, such as Back, releases the lock taken for the
            // connection. A forward step keeps it, and returns before reaching this line, so the
            // chosen settings stay valid for the following pages.
            this.wizardControl.ResetLock();
        }

        /// <summary>
        /// Invoked after hiding the wizard page.
        /// </summary>
        public void AfterHide()
        {
        }

        /// <summary>
        /// Invoked on user cancel.
        /// </summary>
        public void Cancel()
        {
            // Cancelling on this page ends the whole application instead of returning to an
            // earlier step, so nothing after this call in the wizard's cancel handling can rely on
            // the tool staying open.
            Application.Exit();
        }

        /// <summary>
        /// Invoked at wizard OK.
        /// </summary>
        public void Finish()
        {
            //Nothing todo after finish.
        }

        /// <summary>
        /// Gets a value indicating <c>true</c> when the back button shall be visible; <c>false</c> otherwise.
        /// </summary>
        /// <remarks>All property values of this interface have to be project specific. Default control visibility shall be toggled by this value.</remarks>
        /// <value><c>true</c> when the back button shall be visible; <c>false</c> otherwise.</value>
        public bool ShowBackButton { get; set; }

        /// <summary>
        /// Gets a value indicating <c>true</c> when the next button shall be visible; <c>false</c> otherwise.
        /// </summary>
        /// <remarks>All property values of this interface have to be project specific. Default control visibility shall be toggled by this value.</remarks>
        /// <value><c>true</c> when the next button shall be visible; <c>false</c> otherwise.</value>
        public bool ShowNextButton { get; set; }

        /// <summary>
        /// Gets a value indicating <c>true</c> when the back to start button shall be visible; <c>false</c> otherwise.
        /// </summary>
        /// <remarks>All property values of this interface have to be project specific. Default control visibility shall be toggled by this value.</remarks>
        /// <value><c>true</c> when the back to start button shall be visible; <c>false</c> otherwise.</value>
        public bool ShowBackToStartButton { get; set; }

        /// <summary>
        /// Gets the name of this page.
        /// </summary>
        public string Identifier
        {
            // The identifier is the runtime type name, so it stays unique only while each page is
            // its own class. Renaming the class changes the identifier.
            get { return this.GetType().Name; }
        }

        /// <summary>
        /// Gets a value indicating whether this page is enabled.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Occurs when the page must be enabled or disabled.
        /// </summary>
        public event PageEnabledStateChangedEventHandler PageEnabledStateChanged;

        /// <summary>
        /// Gets/sets a value indicating whether the forward navigation button was used
        /// to show/hide the page or the backwards navigation button.
        /// </summary>
        public bool Next { get; set; }

        #endregion

        #region IRepairSfirmwareWizardEntry Members

        /// <summary>
        /// Algorithm Entry Point Firmware Object.
        /// </summary>
        public IFirmware Firmware { get; set; }

        /// <summary>
        /// List of existing connection IDs.
        /// </summary>
        public List<ConnectionId> ConnectionIds { get; set; }

        /// <summary>
        /// Has to be regenerated bevore each connection establishment!
        /// Has to be Lanrovel.Engineering.Communication.Contracts.ICommunicationSettings if DVC 
        /// or Lanrovel.Engineering.Communication.Contracts.IConnectionSettings if PC connection is used.
        /// </summary>
        public object CommSetting1 { get; set; }

        /// <summary>
        /// Has to be regenerated bevore each connection establishment!
        /// Has to be Lanrovel.Engineering.Communication.Contracts.ICommunicationSettings if DVC 
        /// or Lanrovel.Engineering.Communication.Contracts.IConnectionSettings if PC connection is used.
        /// </summary>
        public object CommSetting2 { get; set; }

        /// <summary>
        /// Has to be regenerated bevore each connection establishment!
        /// Has to be Lanrovel.Engineering.Communication.Contracts.ICommunicationSettings if DVC 
        /// or Lanrovel.Engineering.Communication.Contracts.IConnectionSettings if PC connection is used.
        /// </summary>
        /// <value>The comm setting3.</value>
        public object CommSetting3 { get; set; }

        /// <summary>
        /// Has to be regenerated bevore each connection establishment!
        /// Has to be Lanrovel.Engineering.Communication.Contracts.ICommunicationSettings if DVC 
        /// or Lanrovel.Engineering.Communication.Contracts.IConnectionSettings if PC connection is used.
        /// </summary>
        public object CommSetting4 { get; set; }

        /// <summary>
        /// Will be set by the connection wizard page!
        /// Work together with CommSetting property.
        /// </summary>
        public string DownloadConnection { get; set; }

        /// <summary>
        /// Credentials for this connection.
        /// </summary>
        public Credentials Credentials { get; set; }

        /// <summary>
        /// Indicates whether multiple devices are connected in parallel se only for asynchronous connection!
        /// </summary>
        public bool MultiDownload { get; set; }
        #endregion

        #region IDisposable Support

        /// <summary>
        /// Releases the resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            // The null check together with clearing the field makes a second Dispose call do
            // nothing. After disposal, WizardControl returns null and any other member that uses
            // the control throws.
            if (this.wizardControl != null)
            {
                this.wizardControl.Dispose();
                this.wizardControl = null;
            }
        }

        #endregion
    }
}
