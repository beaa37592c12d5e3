/*
 * Windows Forms add-in control for the Security tab that wraps a security settings control and
 * passes the add-in system's show, hide and device setup calls on to it.
 */
using Lanrovel.Engineering.AddInManagement.Contracts.Model;
using Lanrovel.Model.Device;
using System.Windows.Forms;

namespace Lanrovel.AddIn.EASYStarter.DeviceI500.Security
{
    public partial class SecurityControl : UserControl, IAddInControl
    {
        public SecurityControl()
        {
            this.InitializeComponent();
        }

        public Control AddInControl => this;

        public IAddInControlDescription AddInControlDescription { get; private set; }

        public void OnShowAddInControl()
        {
            this.securitySettingsControl.OnShowControl();
        }

        public void OnHideAddInControl()
        {
            this.securitySettingsControl.OnHideControl();
        }

        /// <summary>
        /// GetControl calls this right after construction; it stores the description and device
        /// that the add-in system reads back through the properties.
        /// </summary>
        public void Initialize(IAddInControlDescription controlDescription, IDevice device)
        {
            this.AddInControlDescription = controlDescription;
            this.Device = device;
            // The embedded settings control also receives the device.
            this.securitySettingsControl.Initialize(device);
        }

        public IDevice Device { get; private set; }

        /// <summary>
        /// Disposes the designer's component container, then lets the base class release the child
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
