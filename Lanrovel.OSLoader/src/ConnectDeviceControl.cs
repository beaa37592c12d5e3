using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Services;
using Lanrovel.OSLoader.Contracts;
using Lanrovel.OSLoader.Properties;

namespace Lanrovel.OSLoader
{
    /// <summary>
    /// The control of the connection page: it reads the device in the background and checks it
    /// against the firmware; one check runs at a time until the page is left backwards.
    /// </summary>
    internal class ConnectDeviceControl : UserControl
    {
        private readonly ConnectDevice page;
        private readonly Label state = new Label { Dock = DockStyle.Fill };
        private readonly Button download = new Button { Dock = DockStyle.Bottom, Text = Resources.ConnectDeviceControl_Download, Visible = false };
        private Dictionary<CodeDescriptionTag, object> onlineValues;
        private int locked;

        public ConnectDeviceControl(ConnectDevice page)
        {
            this.page = page;
            this.Controls.Add(this.state);
            this.Controls.Add(this.download);
            this.download.Click += (sender, e) => this.Download();
            CommunicationHelper.ParentControl = this;
        }

        /// <summary>The text of the check's outcome.</summary>
        internal string State => this.state.Text;

        public void EstablishConnection(IFirmware firmware, string downloadConnection, List<ConnectionId> connectionIds)
        {
            string connectionId = connectionIds?.FirstOrDefault()?.Id;
            if (firmware == null || connectionId == null || Interlocked.Exchange(ref this.locked, 1) == 1)
            {
                return;
            }

            this.state.Text = string.Format(Resources.ConnectDeviceControl_Connecting, connectionId);
            this.CreateControl();
            new Thread(() =>
            {
                IFirmwareProvider provider = SystemManager.GetService<IFirmwareProvider>();
                int result = HeadlessServices.InfoCodeCheck(provider, firmware, downloadConnection, connectionId,
                    provider.GetCommunicationChannelName(firmware, downloadConnection), this.page.Credentials, out _, out Dictionary<CodeDescriptionTag, object> values);
                this.BeginInvoke(new MethodInvoker(() =>
                {
                    this.onlineValues = values;
                    this.state.Text = result == (int)ReturnCode.NoError ? Resources.ConnectDeviceControl_DeviceFits : string.Format(Resources.ConnectDeviceControl_DeviceRefused, result);
                    this.download.Visible = result == (int)ReturnCode.NoError;
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>Hands the values read from the device to the next page.</summary>
        /// <summary>Opens the download window for the checked devices; it loads the firmware into them.</summary>
        internal OSLoader Download()
        {
            var window = new OSLoader(this.page.Firmware, this.page.DownloadConnection, this.page.ConnectionIds, this.page.Credentials, this.onlineValues);
            window.Show(this.ParentForm);
            return window;
        }

        public void PersistDataByNext()
        {
            this.page.CommSetting1 = this.onlineValues;
        }

        public void ResetLock()
        {
            this.locked = 0;
        }
    }
}
