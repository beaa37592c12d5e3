/*
 * Runs identification synchronously on the UI thread in OnShown, one connection at a time, and
 * then sets DialogResult to OK, which closes the modal form. For each IdentificationInfo it asks
 * the device manager to create a device, asks the security service whether the device may be kept,
 * and deletes it if not. It records an IdentificationItem with the connection, the kept device or
 * null, and an IdentificationResult. Callers read IdentificationItems after the dialog returns.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Security.Contracts.Services;
using Lanrovel.Model.Device;
using Lanrovel.Model.Device.Identification;

namespace Lanrovel.Gui.DeviceInsertionControls.Online
{
    /// <summary>
    /// Identifies the devices at the given connections once it is shown, lists what it found and
    /// closes with OK. A device is created for each connection; it is kept where its type has a
    /// description and it needs no login on the device, or the login with the connection's
    /// credentials succeeds.
    /// </summary>
    public class IdentificationForm : Form
    {
        private readonly List<IdentificationInfo> scanList;
        private readonly ListBox found = new ListBox { Dock = DockStyle.Fill };
        private readonly List<IdentificationItem> identificationItems = new List<IdentificationItem>();

        public IdentificationForm(List<IdentificationInfo> scanList)
        {
            this.scanList = scanList;
            this.Text = "Identification";
            this.ClientSize = new System.Drawing.Size(360, 160);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Controls.Add(this.found);
        }

        public ReadOnlyCollection<IdentificationItem> IdentificationItems => new ReadOnlyCollection<IdentificationItem>(this.identificationItems);

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            this.UseWaitCursor = true;
            foreach (IdentificationInfo info in this.scanList)
            {
                IdentificationItem item = Identify(info);
                this.identificationItems.Add(item);
                // The row text depends only on the item: Aborted gives "no device", otherwise a
                // kept device gives "identified" and a null one "not identified".
                this.found.Items.Add(string.Format("{0}: {1}", info.Connection.Channel.GetDisplayName(), item.Aborted ? "no device" : item.Device != null ? "identified" : "not identified"));
                // Repaints the list at once, because the loop holds the UI thread and no paint
                // messages are handled until it ends.
                this.found.Update();
            }

            this.UseWaitCursor = false;
            // Setting DialogResult on a modal form closes it, so the finished list is visible only
            // briefly.
            this.DialogResult = DialogResult.OK;
        }

        private static IdentificationItem Identify(IdentificationInfo info)
        {
            var deviceManager = SystemManager.GetService<IDeviceManager>();
            IDevice device = deviceManager.CreateDevice(info.Connection);
            // When the connection is closed, the item gets no IdentificationResult at all.
            if (device == null)
            {
                // A device at an open connection whose type has no description (CreateDevice adds none) is not identified.
                return new IdentificationItem(info.Connection, null, info.Connection.IsOpen ? new IdentificationResult(info.Connection, new DeviceSecurity(false)) : null);
            }

            IDeviceDescription description = SystemManager.GetService<IDescriptionManager>().GetDescription(device);
            bool permitted = IsCreationPermitted(info, description);
            if (!permitted)
            {
                // A device that may not be kept is deleted again so that it does not stay in the
                // device manager; the item then carries a null device and DeviceSecurity(false).
                deviceManager.DeleteDevice(device);
                device = null;
            }

            return new IdentificationItem(info.Connection, device, new IdentificationResult(info.Connection, new DeviceSecurity(permitted)));
        }

        private static bool IsCreationPermitted(IdentificationInfo info, IDeviceDescription description)
        {
            ISecurityService securityService = SystemManager.GetService<ISecurityService>();
            // With no security service, authentication counts as not required, so every device
            // that could be created is kept.
            CheckIfDeviceAuthenticationIsRequiredResult required = securityService == null
                ? CheckIfDeviceAuthenticationIsRequiredResult.NotRequired
                : securityService.DetermineWhetherDeviceAuthenticationIsRequired(info.Connection, description, null, out Version _);
            // Only NotRequired, or Required followed by a successful login, permits the device;
            // any other answer rejects it. AuthenticateOnTheDevice runs only for Required, and
            // securityService is non-null there, because a null service yields NotRequired.
            return required == CheckIfDeviceAuthenticationIsRequiredResult.NotRequired
                || (required == CheckIfDeviceAuthenticationIsRequiredResult.Required && securityService.AuthenticateOnTheDevice(info.Connection) == DeviceAuthenticationResult.Success);
        }
    }
}
