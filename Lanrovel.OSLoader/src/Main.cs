using System.Linq;
using System.Windows.Forms;
using Lanrovel.Gui.Wizard;
using Lanrovel.OSLoader.Properties;

namespace Lanrovel.OSLoader
{
    /// <summary>
    /// The window of the Firmware Loader: the wizard with the pages Preparation, Firmware selection
    /// and Establish connection, followed by the pages of the add-ins.
    /// </summary>
    internal class Main : Form
    {
        public Main()
        {
            this.Text = Resources.Main_Title;
            this.Width = 800;
            this.Height = 520;
            this.Wizard = new WizardControl { Dock = DockStyle.Fill };
            this.Controls.Add(this.Wizard);
            this.FormClosed += (sender, e) => SignalFormClosed = true;
        }

        /// <summary>True while a download runs that closing the window would break.</summary>
        public static bool DownloadWarning { get; set; }

        /// <summary>Set once the window has closed; running downloads stop waiting then.</summary>
        public static bool SignalFormClosed { get; set; }

        public WizardControl Wizard { get; }

        public MyWizardController Controller { get; private set; }

        /// <summary>The pages are made when the window loads, after the start-up has loaded the add-ins.</summary>
        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            var pages = new IDefaultWizardEntry[] { new PreparationCommunication(), new FwTree(), new ConnectDevice() };
            this.Controller = new MyWizardController(pages.Concat(FirmwareLoaderStartUp.AddIns.OfType<IDefaultWizardEntry>()));
            this.Controller.Initialize(this.Wizard);
        }
    }
}
