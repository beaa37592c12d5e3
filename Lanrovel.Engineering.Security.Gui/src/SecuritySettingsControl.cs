/*
 * Shows the active user, the security status and a reset option for one device, and turns each of
 * the three action buttons on or off from the connection and application state. Initialize must
 * receive the device before OnShowControl runs; that call reads the username, starts the parameter
 * monitor that the designer binds to the parameter controls, and sets the buttons. OnHideControl
 * stops the monitor again. The service properties fill themselves through
 * SystemManager.InjectServices the first time they are read while their field is null. A confirmed
 * security status change asks for a new login, stores it on the device connection and refreshes
 * the device, while a confirmed reset clears the stored login.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Lanrovel.Engineering.ApplicationController.Contracts.Services;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Gui.Common;
using Lanrovel.Engineering.ParameterStateManager.Contracts.Services;
using Lanrovel.Engineering.Security.Contracts.Services;
using Lanrovel.Gui.ParameterToolbox;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;
using Lanrovel.Wpf.CommonDialogs.View;
using Lanrovel.Wpf.CommonDialogs.ViewModel;
using Lanrovel.Engineering.WpfInfrastructure;

namespace Lanrovel.Engineering.Security.Gui
{
    /// <summary>
    /// GUI, um die Benutzerdaten und Einstellungen am Gerät anzuzeigen oder zu konfigurieren.
    /// </summary>
    public partial class SecuritySettingsControl : UserControl
    {
        /// <summary>
        /// Backing fields for the service properties; each stays null until a setter assigns it or
        /// a getter triggers injection.
        /// </summary>
        private ISecurityService securityService;
        private IConnectionManager connectionManager;
        private IApplicationController applicationController;
        private IParameterStateManager parameterStateManager;

        /// <summary>
        /// Standard Konstruktor
        /// </summary>
        public SecuritySettingsControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Security-Dienst
        /// </summary>
        /// <remarks>
        /// Dependency wird automatisch injiziert,
        /// sobald auf die Property zugegriffen wird.
        /// </remarks>
        [Dependency]
        [Browsable(false)]
        public ISecurityService SecurityService
        {
            // If the field is still null, injection is requested for this whole instance and the
            // field is then returned, so the result can still be null if injection does not supply
            // it.
            get
            {
                if (this.securityService == null)
                {
                    SystemManager.InjectServices(this);
                }
                return this.securityService;
            }
            set
            {
                this.securityService = value;
            }
        }

        /// <summary>
        /// ParameterStateManager
        /// </summary>
        [Dependency]
        [Browsable(false)]
        public IParameterStateManager ParameterStateManager
        {
            get
            {
                if (parameterStateManager == null)
                {
                    SystemManager.InjectServices(this);
                }
                return parameterStateManager;
            }
            set
            {
                parameterStateManager = value;
            }
        }

        /// <summary>
        /// ConnectionManager-Service
        /// </summary>
        /// <remarks>
        /// Dependency wird automatisch injiziert,
        /// sobald auf die Property zugegriffen wird.
        /// </remarks>
        [Dependency]
        [Browsable(false)]
        public IConnectionManager ConnectionManager
        {
            get
            {
                if (this.connectionManager == null)
                {
                    SystemManager.InjectServices(this);
                }
                return this.connectionManager;
            }
            set
            {
                this.connectionManager = value;
            }
        }

        /// <summary>
        /// ApplicationController-Service
        /// </summary>
        /// <remarks>
        /// Dependency wird automatisch injiziert,
        /// sobald auf die Property zugegriffen wird.
        /// </remarks>
        [Dependency]
        [Browsable(false)]
        public IApplicationController ApplicationController
        {
            get
            {
                if (this.applicationController == null)
                {
                    SystemManager.InjectServices(this);
                }
                return this.applicationController;
            }
            set
            {
                this.applicationController = value;
            }
        }

        /// <summary>
        /// EventHandler zum Anzeigen
        /// </summary>
        public void OnShowControl()
        {
            // A null or empty username is shown as "-", and the same empty value later disables
            // the password button.
            var userName = this.SecurityService.GetCurrentUsername(this.Device);
            this.textBoxActiveUserName.Text = !string.IsNullOrEmpty(userName)
                ? userName
                : "-";

            // The monitor needs the device before Start, so Initialize must have set Device
            // beforehand.
            this.parameterMonitorComponent.Initialize(this.Device);
            this.parameterMonitorComponent.Start();

            // Each info icon is visible only while its button is disabled, so exactly one of the
            // two is shown.
            this.buttonChangePassword.Enabled = this.CanChangePassword();
	    this.pictureBoxInfoChangePassword.Visible = !this.buttonChangePassword.Enabled;

            this.buttonChangeSecurityStatus.Enabled = this.CanChangeSecurityStatus();
	    this.pictureBoxInfoChangeSecurityStatus.Visible = !this.buttonChangeSecurityStatus.Enabled;

	    this.buttonResetDevice.Enabled = this.CanResetDevice();
	    this.pictureBoxInfoResetDevice.Visible = !this.buttonResetDevice.Enabled;
        }

        /// <summary>
        /// EventHandler zum Ausblenden
        /// </summary>
        public void OnHideControl()
        {
            // Stops monitoring while the control is hidden; OnShowControl initializes and starts
            // it again.
            this.parameterMonitorComponent.Stop();
        }

        /// <summary>
        /// Initialisiert das Gerät, für welches Daten angezeigt werden sollen.
        /// </summary>
        public void Initialize(IDevice device)
        {
            // Call this before OnShowControl or any button click, since all of them read Device.
            this.Device = device;
        }

        /// <summary>
        /// Device... device
        /// </summary>
        public IDevice Device { get; private set; }

        private void changePasswordButton_Click(object sender, EventArgs e)
        {
            var form = new ChangePasswordForm(this.Device);
            // The dialog title is the button caption without its ellipsis, so "Change password..."
            // becomes "Change password".
            form.Text = this.buttonChangePassword.Text.Replace("...", string.Empty);
            form.ShowDialog(this);
        }

        /// <summary>
        /// True only if the device is connected, the IsGeneratingCodesys switch is off and a user
        /// is logged in. The last check reads the field directly and so depends on the
        /// SecurityService property having been read first, which OnShowControl does at its start.
        /// </summary>
        private bool CanChangePassword()
        {
            return this.ConnectionManager.GetConnectionState(this.Device) == ConnectionState.Connected &&
                   !this.ApplicationController.IsSwitchSet(ApplicationSwitches.IsGeneratingCodesys) &&
                   !string.IsNullOrEmpty(this.securityService.GetCurrentUsername(this.Device));
        }

        private bool CanChangeSecurityStatus()
        {
            // A null saved state counts as saved; only an explicit false blocks the change. For
            // example, null or true gives isSaved true, and false gives false.
            var parameterStateManager = this.ParameterStateManager.GetParametersSavedState(this.Device);
            var isSaved = !parameterStateManager.HasValue || parameterStateManager.Value;
            // Same connection and switch checks as for the password, plus the status must not
            // already be plcOpenSafety and the parameters must count as saved.
            return this.ConnectionManager.GetConnectionState(this.Device) == ConnectionState.Connected &&
                   !this.ApplicationController.IsSwitchSet(ApplicationSwitches.IsGeneratingCodesys) &&
                   this.SecurityService.GetCurrentSecurityStatus(this.Device) !=
                   Contracts.Services.SecurityStatus.plcOpenSafety
                   && isSaved;
        }

        /// <summary>
        /// Resetting needs only a connection and the IsGeneratingCodesys switch being off.
        /// </summary>
        private bool CanResetDevice()
        {
            return this.ConnectionManager.GetConnectionState(this.Device) == ConnectionState.Connected &&
                   !this.ApplicationController.IsSwitchSet(ApplicationSwitches.IsGeneratingCodesys);
        }

        private void buttonChangeSecurityStatus_Click(object sender, EventArgs e)
        {
            var form = new ChangeSecurityStatusForm(this.Device);
            form.Text = this.buttonChangeSecurityStatus.Text.Replace("...", string.Empty);
            // The login is requested only after the status dialog returns OK; if the login returns
            // null, the connection and device are left unchanged.
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                var credentials = AskForCredentials();
                if (credentials != null)
                {
                    // The new credentials are stored on the connection before the refresh, so the
                    // refresh runs with them.
                    this.ConnectionManager.GetConnection(this.Device).Credentials = credentials; //Password angeben
                    var deviceReplacer = new DeviceReplacer();
                    deviceReplacer.RefreshDevice(this.Device);
                }
            }
        }
        
        private void buttonResetDevice_Click(object sender, EventArgs e)
        {
            // The form receives the device before it is shown.
            var form = new ResetDeviceForm();
            form.Initialize(this.Device);
            form.Text = this.buttonResetDevice.Text.Replace("...", string.Empty);
            // Diesen Login durchführen, bei Erfolg sollte im Control der reset durchgeführt werden.
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                // Anschließend muss der Login für die Parametirung gelöscht werden um wieder den Login zu erzwingen.
                this.ConnectionManager.GetConnection(this.Device).Credentials = null; //Password löschen
            }
        }

        private Credentials AskForCredentials()
        {
            // Skip and Cancel are hidden, so the login window offers no button for leaving it
            // without credentials.
            var vm = new LoginViewModel(Resources.PleaseEnterCredentials) {HideSkip = true, HideCancel = true};
            var window = new LoginWindow() { DataContext = vm };
            // The WPF window gets its owner from the main form before it is shown modally.
            WindowInteropProvider.SetOwnerFromMainForm(window);
            var dialogResult = window.ShowDialog();
            // ShowDialog returns a nullable bool; only true yields credentials, while false or
            // null returns null.
            return dialogResult.HasValue && dialogResult.Value ? new Credentials(vm.Username, vm.Password) : null;
        }

    }
}
