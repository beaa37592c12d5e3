/*
 * Lets the user enter device addresses in a one-column grid and pick a connection type, and hands
 * both to the PreparationCommunication page. Every committed cell edit recomputes whether Next is
 * shown, and PersistDataByNext turns the trimmed, non-blank addresses into connection ids when the
 * user moves on.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.OSLoader.Contracts;
using Lanrovel.OSLoader.Properties;

namespace Lanrovel.OSLoader
{
    /// <summary>
    /// The control of the preparation page: the addresses of the devices to load (one a row) and the
    /// connection to them. Next shows once an address is entered.
    /// </summary>
    internal class PreparationControl : UserControl
    {
        /// <summary>
        /// The chosen string is stored as DownloadConnection; index 0 is the default.
        /// </summary>
        private static readonly string[] Connections = { "SFTP", "OPCUA", "Controller", "ControllerNew", "FTP", "SoltanoEthernet", "DiagnosisAdapter", "OnboardUsb", "RemovableDataMedia" };
        private readonly PreparationCommunication page;
        private readonly DataGridView addresses = new DataGridView { Dock = DockStyle.Fill, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        private readonly ComboBox connection = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label warning = new Label { Dock = DockStyle.Bottom, ForeColor = Color.Red, Height = 40 };

        public PreparationControl(PreparationCommunication page)
        {
            this.page = page;
            this.addresses.Columns.Add("Address", Resources.PreparationControl_Address);
            // One row up front so SetAddress can always write to Rows[0].
            this.addresses.Rows.Add();
            this.connection.Items.AddRange(Connections);
            this.connection.SelectedIndex = 0;
            this.Controls.Add(this.addresses);
            this.Controls.Add(this.connection);
            this.Controls.Add(new Label { Dock = DockStyle.Top, Text = Resources.PreparationControl_Connection });
            this.Controls.Add(this.warning);
            this.addresses.CellValueChanged += (sender, e) => this.InputChanged();
        }

        /// <summary>The addresses entered, in order.</summary>
        internal IList<string> Addresses => this.addresses.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[0].Value as string)
            .Where(address => !string.IsNullOrWhiteSpace(address)).Select(address => address.Trim()).ToList();

        /// <summary>Sets the address of the first device.</summary>
        internal void SetAddress(string address)
        {
            // Setting the value raises CellValueChanged, so the Next button follows.
            this.addresses.Rows[0].Cells[0].Value = address;
        }

        public void SetupDataGridView(IFirmware firmware)
        {
            this.warning.Text = string.Empty;
            this.InputChanged();
        }

        public void PersistDataByNext()
        {
            IList<string> entered = this.Addresses;
            // IsIp is true only when IPAddress.TryParse accepts the text, so host names get false;
            // TryParse also accepts short forms such as "1".
            this.page.ConnectionIds = entered.Select(address => new ConnectionId { Id = address, IsIp = IPAddress.TryParse(address, out _) }).ToList();
            // More than one address switches the page to multi-download.
            this.page.MultiDownload = entered.Count > 1;
            this.page.DownloadConnection = (string)this.connection.SelectedItem;
        }

        public void ShowWarningMessageForFileSystemFolder(string message)
        {
            this.warning.Text = message;
        }

        private void InputChanged()
        {
            // Next shows only while at least one non-blank address exists.
            this.page.ShowNextButton = this.Addresses.Any();
            // When no wizard controller is found, the navigation buttons are not refreshed.
            WizardPageHelper.GetController(this)?.RefreshNavigationButtons();
        }
    }
}
