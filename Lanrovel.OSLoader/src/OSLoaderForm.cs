/*
 * Runs the firmware download for each listed device on a background thread once the window shows,
 * then keeps the window open with a summary. For each device it calls DownloadStart.Run, hooks the
 * download's progress and message events to the bar and label, records the return code and raises
 * DownloadCallback. All control changes go through OnUiThread, which posts them to the UI thread
 * instead of touching controls from the worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.OSLoader.Contracts;
using Lanrovel.OSLoader.Properties;

namespace Lanrovel.OSLoader
{
    /// <summary>
    /// The download window the wizard opens for a checked device: it loads the firmware into each
    /// device in turn, shows the strategy's progress and messages, and tells each device's result.
    /// </summary>
    internal class OSLoader : Form
    {
        private readonly Label state = new Label { Dock = DockStyle.Fill };
        private readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Bottom };
        private readonly IFirmware firmware;
        private readonly string downloadConnection;
        private readonly IList<ConnectionId> connectionIds;
        private readonly Credentials credentials;
        private readonly IDictionary<CodeDescriptionTag, object> onlineValues;

        public OSLoader(IFirmware firmware, string downloadConnection, IList<ConnectionId> connectionIds, Credentials credentials, IDictionary<CodeDescriptionTag, object> onlineValues)
        {
            this.firmware = firmware;
            this.downloadConnection = downloadConnection;
            this.connectionIds = connectionIds;
            this.credentials = credentials;
            this.onlineValues = onlineValues;
            this.Text = Resources.Main_Title;
            this.Width = 500;
            this.Height = 160;
            this.Controls.Add(this.state);
            this.Controls.Add(this.progress);
        }

        /// <summary>Raised for each device when its download has ended: its address, the return code and the log file.</summary>
        public event DownloadCallbackEventHandler DownloadCallback;

        internal string State => this.state.Text;

        /// <summary>The download starts once the window shows; the window stays open with the results.</summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Set for the whole run and cleared only after the last device.
            Main.DownloadWarning = true;
            // A background thread keeps the window responsive and does not hold the process open
            // at exit.
            new Thread(() =>
            {
                var results = new List<string>();
                // Devices run one after another in list order; a failing code does not stop the
                // rest.
                foreach (string connectionId in this.connectionIds.Select(id => id.Id))
                {
                    this.ShowState(string.Format(Resources.Download_Running, connectionId));
                    int code = DownloadStart.Run(this.firmware, this.downloadConnection, connectionId, this.credentials, 0, this.onlineValues, download =>
                    {
                        // Maximum is at least 1, so a limit of 0 still gives the bar a range.
                        download.ProgressLimitsChanged += (minimum, maximum, text) => this.OnUiThread(() => this.progress.Maximum = (int)Math.Max(maximum, 1));
                        // Caps Value at the bar's Maximum, read on the UI thread, since
                        // ProgressBar throws when Value exceeds it; e.g. 150 against Maximum 100
                        // shows 100.
                        download.ProgressChanged += (value, limit) => this.OnUiThread(() => this.progress.Value = (int)Math.Min(value, (uint)this.progress.Maximum));
                        download.NewMsg += message =>
                        {
                            // Empty messages are skipped so the label keeps the last real text.
                            if (!string.IsNullOrEmpty(message.Message))
                            {
                                this.ShowState(message.Message);
                            }
                        };
                    });
                    results.Add(code == (int)ReturnCode.NoError ? string.Format(Resources.Download_Done, connectionId) : string.Format(Resources.Download_Failed, connectionId, code));
                    // Raised on the worker thread, not the UI thread, with the code of this
                    // device.
                    this.DownloadCallback?.Invoke(connectionId, true, code, FirmwareLoaderStartUp.LogFile.LogFilePath);
                }

                Main.DownloadWarning = false;
                this.ShowState(string.Join(Environment.NewLine, results));
            }) { IsBackground = true }.Start();
        }

        private void ShowState(string text) => this.OnUiThread(() => this.state.Text = text);

        /// <summary>
        /// BeginInvoke posts without waiting; before the handle exists or after the form is
        /// disposed the change is dropped.
        /// </summary>
        private void OnUiThread(MethodInvoker change)
        {
            if (this.IsHandleCreated && !this.IsDisposed)
            {
                this.BeginInvoke(change);
            }
        }
    }
}
