/*
 * Backs the Extras tab for one device by wrapping a connection selection view model and, once the
 * system manager is initialized, taking an injected safety manager and loading the device's
 * download and edit passwords from it. Each password object gets a change callback that writes the
 * new value back to the safety manager, so edits in the view go straight to the device's safety
 * data.
 */
using Microsoft.Practices.Unity;

using Lanrovel.Common.Controls.Password;
using Lanrovel.Engineering.SafetyEditor.Contracts.Services;
using Lanrovel.Engineering.WpfInfrastructure;
using Lanrovel.Gui.DeviceInsertionControls.Online;
using Lanrovel.Model.Device;

namespace Lanrovel.AddIn.EASYStarter.DeviceI500.Extras
{
    public class ExtrasI500ViewModel : BindableObject
    {
        private readonly IDevice device;

        /// <summary>
        /// Initializes the members of the view model.
        /// </summary>
        /// <param name="device">The device this add-in control belongs to.</param>
        public ExtrasI500ViewModel(IDevice device)
        {
            this.device = device;
            this.SelectConnectionViewModel = new SelectConnectionViewModel(device);

            // Services are injected only when the system manager is initialized; otherwise
            // SafetyManager stays null and the passwords are not read.
            if (Engineering.SystemManager.IsInitialized)
            {
                // Services from the EA system.
                Engineering.SystemManager.InjectServices(this);

                this.InitializePasswords();
            }
        }

        /// <summary>
        /// Set by InjectServices through the Dependency attribute; it stays null when the system
        /// manager was not initialized, and HasSafety needs it set.
        /// </summary>
        [Dependency]
        public ISafetyManager SafetyManager
        {
            get;
            set;
        }

        public SelectConnectionViewModel SelectConnectionViewModel { get; }

        public bool HasSafety
        {
            get
            {
                return this.SafetyManager.HasParameterisedSafetyOption(this.device, Engineering.PackageManagement.Contracts.Model.HostApplication.Device);
            }
        }

        public HashValuePassword DownloadPassword { get; private set; }

        public Password EditPassword { get; private set; }

        private void InitializePasswords()
        {
            // The download password holds only a hash: CalculateHashValue turns typed text into
            // bytes, and DownloadPasswordChanged stores those bytes.
            this.DownloadPassword = new HashValuePassword(this.DownloadPasswordChanged, this.CalculateHashValue);
            this.DownloadPassword.HashValue = this.SafetyManager.GetDownloadPassword(this.device);

            // Unlike the download password, the edit password is read and stored as plain text.
            this.EditPassword = new Password(this.EditPasswordChanged);
            this.EditPassword.Text = this.SafetyManager.GetEditPassword(this.device);
        }

        private byte[] CalculateHashValue(string text)
        {
            // Resolves the safety manager from the system manager on each call rather than using
            // the injected property.
            return Engineering.SystemManager.GetService<ISafetyManager>().CalculateSafetyPassword(text);
        }

        private void DownloadPasswordChanged()
        {
            this.SafetyManager.SetDownloadPassword(this.device, this.DownloadPassword.HashValue);
        }

        private void EditPasswordChanged()
        {
            this.SafetyManager.SetEditPassword(this.device, this.EditPassword.Text);
        }
    }
}
