/*
 * Acts as the message handler the data-transfer manager reports to. Progress, errors, messages and
 * completion of each transfer arrive through the ITransferMessageHandler methods, possibly on
 * other threads, and are moved to the UI thread before any control is touched. Initialize must be
 * called with the process before the form is shown, because OnShown counts its transfers and
 * starts it. A counter of running transfers, set in OnShown and lowered in NotifyFinished, decides
 * when the process is over, and the per-transfer percents are averaged into the progress bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.DataTransferManager.Contracts.Services;
using Lanrovel.Engineering.Gui.Common;

namespace Lanrovel.Gui.DataTransfer
{
    /// <summary>
    /// Runs a transfer process through the data-transfer manager once the window is shown, with the
    /// progress of all its transfers and their messages. The close button aborts the transfers while
    /// they run. When they are done, the window closes by itself if <see cref="AutoClose"/> is set and
    /// all succeeded; else the apply button (where it has a text) lets the caller use the result.
    /// </summary>
    public class GenericTransferForm : Form, ITransferMessageHandler
    {
        private readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Top, Maximum = 100 };
        private readonly ListBox messages = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
        private readonly Button closeButton = new Button { Text = CommonResources.Abort };
        private readonly Button applyButton = new Button { Visible = false, Enabled = false, AutoSize = true };
        /// <summary>
        /// The last percent reported for each transfer; a transfer that has not reported yet is
        /// absent and so adds nothing to the sum.
        /// </summary>
        private readonly Dictionary<ITransfer, int> percents = new Dictionary<ITransfer, int>();
        private ITransferProcess transferProcess;
        /// <summary>
        /// The number of transfers not yet finished; it is changed only on the UI thread, in
        /// OnShown and NotifyFinished.
        /// </summary>
        private int running;

        public GenericTransferForm()
        {
            this.ClientSize = new Size(480, 260);
            this.StartPosition = FormStartPosition.CenterParent;
            this.buttons.Controls.AddRange(new Control[] { this.closeButton, this.applyButton });
            this.Controls.Add(this.messages);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.buttons);
            this.closeButton.Click += (sender, e) => this.Close();
            this.applyButton.Click += this.OnApply;
        }

        public event EventHandler<ApplyButtonClickedEventArgs> ApplyButtonClicked;

        public bool AutoClose { get; set; }

        public string ApplyButtonText
        {
            get => this.applyButton.Text;
            set
            {
                this.applyButton.Text = value;
                this.applyButton.Visible = !string.IsNullOrEmpty(value);
            }
        }

        public void Initialize(ITransferProcess transferProcess)
        {
            this.transferProcess = transferProcess;
        }

        void ITransferMessageHandler.NotifyProgress(ITransfer transfer, int current, int maximum, string text)
        {
            this.OnUiThread(() =>
            {
                // Integer percent capped at 100: 30 of 60 gives 50, 1 of 3 gives 33, 70 of 60
                // gives 100, and a maximum of 0 gives 0.
                this.percents[transfer] = maximum > 0 ? Math.Min(100, current * 100 / maximum) : 0;
                // Divides by the number of transfers in the process, not by the number that have
                // reported: 100 and 40 for two transfers gives 70, and 50 for one of two with the
                // other silent gives 25.
                this.progressBar.Value = this.percents.Values.Sum() / this.transferProcess.Transfers.Count;
                if (!string.IsNullOrEmpty(text))
                {
                    this.messages.Items.Add(text);
                }
            });
        }

        void ITransferMessageHandler.NotifyError(ITransfer transfer, string error)
        {
            this.OnUiThread(() => this.messages.Items.Add(CommonResources.Error + ": " + error));
        }

        void ITransferMessageHandler.NotifyMessage(ITransfer transfer, string message, bool isWarning)
        {
            this.OnUiThread(() => this.messages.Items.Add(message));
        }

        void ITransferMessageHandler.NotifyFinished(ITransfer transfer)
        {
            this.OnUiThread(() =>
            {
                // Each finished transfer lowers the count; only the last one goes on to update the
                // buttons.
                if (--this.running > 0)
                {
                    return;
                }

                // From now on the button just closes, because running is 0 and OnFormClosing no
                // longer cancels.
                this.closeButton.Text = CommonResources.Close;
                bool successful = this.transferProcess.Successful;
                if (this.AutoClose && successful)
                {
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }

                // When the process failed, or when AutoClose was off, the apply button is enabled
                // only on success, and it is visible only if ApplyButtonText was set.
                this.applyButton.Enabled = successful;
            });
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Set before Start, because a transfer that finishes during Start on the UI thread
            // calls NotifyFinished directly and must find the full count.
            this.running = this.transferProcess.Transfers.Count;
            SystemManager.GetService<IDataTransferManager>().Start(this.transferProcess, this);
        }

        /// <summary>While the transfers run, closing aborts them; the window closes once they are done.</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While transfers run, the close is cancelled and each transfer is asked to abort; the
            // user can close the window once NotifyFinished has brought running to 0.
            if (this.running > 0)
            {
                e.Cancel = true;
                foreach (ITransfer transfer in this.transferProcess.Transfers)
                {
                    transfer.Abort();
                }
            }

            base.OnFormClosing(e);
        }

        private void OnApply(object sender, EventArgs e)
        {
            var args = new ApplyButtonClickedEventArgs(this.transferProcess);
            this.ApplyButtonClicked?.Invoke(this, args);
            // The handler sets CloseDialog to have the window close with OK; otherwise it stays
            // open.
            if (args.CloseDialog)
            {
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        private void OnUiThread(Action action)
        {
            if (this.InvokeRequired)
            {
                // BeginInvoke queues the action without waiting, so the reporting thread does not
                // block on the UI thread.
                this.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
