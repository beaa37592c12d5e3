using System.IO;
using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Services;
using Lanrovel.OSLoader.Contracts;
using Lanrovel.OSLoader.Properties;

namespace Lanrovel.OSLoader
{
    /// <summary>
    /// The control of the firmware selection page: the firmware file. Next shows only while the file
    /// opens as a firmware; the file taken on is offered again the next time the page is made.
    /// </summary>
    internal class SelectFirmwareControl : UserControl
    {
        private static string chosenFile;
        private static string lastFile;
        private readonly FwTree page;
        private readonly TextBox file = new TextBox { Dock = DockStyle.Top };
        private readonly Label state = new Label { Dock = DockStyle.Top, Height = 40 };

        public SelectFirmwareControl(FwTree page)
        {
            this.page = page;
            var browse = new Button { Dock = DockStyle.Top, Text = "..." };
            browse.Click += (sender, e) => this.Browse();
            this.Controls.Add(this.state);
            this.Controls.Add(browse);
            this.Controls.Add(this.file);
            this.Controls.Add(new Label { Dock = DockStyle.Top, Text = Resources.SelectFirmwareControl_File });
            this.file.Text = lastFile ?? string.Empty;
            this.file.TextChanged += (sender, e) => this.FileChanged();
            // The page turns Next on whenever it is shown, so the file is checked again after that.
            this.ParentChanged += (sender, e) =>
            {
                if (this.Parent != null && this.Parent.IsHandleCreated)
                {
                    this.Parent.BeginInvoke(new MethodInvoker(this.FileChanged));
                }
            };
        }

        /// <summary>The firmware file entered.</summary>
        internal string FileName
        {
            get => this.file.Text;
            set => this.file.Text = value;
        }

        /// <summary>Keeps the file taken on for the next round of the wizard.</summary>
        public static void PersistDataByNext()
        {
            lastFile = chosenFile;
        }

        private void Browse()
        {
            using (var dialog = new OpenFileDialog { Filter = "Firmware (*.lfw)|*.lfw|*.*|*.*" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    this.file.Text = dialog.FileName;
                }
            }
        }

        private void FileChanged()
        {
            string fileName = this.file.Text.Trim();
            IFirmware firmware = File.Exists(fileName) ? SystemManager.GetService<IFirmwareProvider>()?.OpenFirmware(fileName) : null;
            this.page.Firmware = firmware;
            this.page.ShowNextButton = firmware != null;
            this.state.Text = firmware == null ? string.Format(Resources.SelectFirmwareControl_FileMissing, fileName) : firmware.VariantName + " " + firmware.FullVersion;
            chosenFile = firmware == null ? null : fileName;
            var controller = WizardPageHelper.GetController(this);
            (controller as IMyWizardControllerEx)?.UpdateDevelopControls(firmware);
            controller?.RefreshNavigationButtons();
        }
    }
}
