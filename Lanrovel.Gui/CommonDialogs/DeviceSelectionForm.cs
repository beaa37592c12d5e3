/*
 * A modal picker that lists devices and reports the one chosen. The caller calls Initialize with
 * the base device and the candidates before showing the form, then reads SelectedDevice after it
 * closes with OK. Each candidate is wrapped in an Entry whose ToString supplies the text the list
 * shows, and OK stays disabled until a row is selected.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Gui.Common;
using Lanrovel.Model.Device;

namespace Lanrovel.Gui.CommonDialogs
{
    /// <summary>Lets the user pick one of the devices offered, each shown with its type and connection state.</summary>
    public class DeviceSelectionForm : Form
    {
        private readonly Label label = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
        private readonly ListBox devices = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
        /// <summary>
        /// Disabled at first so the dialog cannot be accepted with no selection; the
        /// SelectedIndexChanged handler enables it.
        /// </summary>
        private readonly Button okButton = new Button { Text = CommonResources.OK, DialogResult = DialogResult.OK, Enabled = false };
        private readonly Button cancelButton = new Button { Text = CommonResources.Cancel, DialogResult = DialogResult.Cancel };

        public DeviceSelectionForm()
        {
            this.ClientSize = new Size(400, 240);
            this.StartPosition = FormStartPosition.CenterParent;
            // With right-to-left flow, the first control added sits rightmost, so Cancel ends up
            // at the far right and OK to its left.
            this.buttons.Controls.AddRange(new Control[] { this.cancelButton, this.okButton });
            // The Fill list is added first because docking lays controls out starting from the
            // last one added, which leaves the list only the space not taken by the label and the
            // button bar.
            this.Controls.Add(this.devices);
            this.Controls.Add(this.label);
            this.Controls.Add(this.buttons);
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            // Re-evaluated on every selection change, so OK is disabled again if the selection is
            // cleared.
            this.devices.SelectedIndexChanged += (sender, e) => this.okButton.Enabled = this.devices.SelectedItem != null;
        }

        /// <summary>The device picked; null when none is.</summary>
        public IDevice SelectedDevice => (this.devices.SelectedItem as Entry)?.Device;

        /// <summary>Offers the devices to pick from for the base device, which the caption names.</summary>
        public void Initialize(IDevice baseDevice, ICollection<IDevice> devices)
        {
            // The caption uses the same text as a list row, for example "Name (Online)", followed
            // by a colon.
            this.label.Text = Entry.Describe(baseDevice) + ":";
            // Items are appended to whatever the list already holds, so calling Initialize twice
            // shows every device twice.
            foreach (IDevice device in devices)
            {
                this.devices.Items.Add(new Entry(device));
            }
        }

        private sealed class Entry
        {
            public Entry(IDevice device)
            {
                this.Device = device;
            }

            public IDevice Device { get; }

            /// <summary>The device's type name and whether it is online.</summary>
            public static string Describe(IDevice device)
            {
                // Falls back to device.ToString() when there is no description manager or no
                // description name for the device.
                string name = SystemManager.GetService<IDescriptionManager>()?.GetDescription(device)?.Name ?? device.ToString();
                // string.Format prints a null argument as nothing, so without a connection manager
                // the text reads like "Name ()".
                return string.Format(CultureSettings.RegionalSettings, "{0} ({1})", name, SystemManager.GetService<IConnectionManager>()?.GetConnectionState(device));
            }

            /// <summary>
            /// The list box calls ToString to draw each row, so a row's text is rebuilt from the
            /// services each time it is painted.
            /// </summary>
            public override string ToString() => Describe(this.Device);
        }
    }
}
