/*
 * Hosts diagnosis controls as tab pages and forwards Initialize(device) to each of them.
 * InitializeContainer must run first: it adds the pages and records the controls that Initialize
 * later walks, in the same order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using Lanrovel.Model.Device;

namespace Lanrovel.Gui.DiagnosisControl
{
    /// <summary>Shows several diagnosis controls of a device, one tab each, titled with the control's text.</summary>
    public class DiagnosisExtensionContainerControl : UserControl, IDiagnosisMonitorControl
    {
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly List<IDiagnosisMonitorControl> controls = new List<IDiagnosisMonitorControl>();

        public DiagnosisExtensionContainerControl()
        {
            this.Controls.Add(this.tabs);
        }

        public void InitializeContainer(ReadOnlyCollection<IDiagnosisMonitorControl> diagnosisControls)
        {
            foreach (IDiagnosisMonitorControl diagnosisControl in diagnosisControls)
            {
                // Each diagnosis control must also be a WinForms Control; otherwise the cast
                // throws InvalidCastException.
                var view = (Control)diagnosisControl;
                // The tab title is taken once here; a later change to the control's Text does not
                // rename the tab.
                var page = new TabPage(view.Text);
                view.Dock = DockStyle.Fill;
                page.Controls.Add(view);
                this.tabs.TabPages.Add(page);
                this.controls.Add(diagnosisControl);
            }
        }

        public void Initialize(IDevice device)
        {
            foreach (IDiagnosisMonitorControl diagnosisControl in this.controls)
            {
                diagnosisControl.Initialize(device);
            }
        }
    }
}
