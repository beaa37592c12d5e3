/*
 * Shows one diagnosis control, filling the client area, in a 640 by 420 window with the given
 * title and border style, and keeps that control in Control for the caller. The control must also
 * be a WinForms Control, or the cast throws.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Lanrovel.Gui.DiagnosisControl
{
    /// <summary>The window of a diagnosis control.</summary>
    public class DiagnosisExtensionForm : Form
    {
        public DiagnosisExtensionForm(IDiagnosisMonitorControl control, string title, FormBorderStyle formBorderStyle)
        {
            this.Control = control;
            this.Text = title;
            this.FormBorderStyle = formBorderStyle;
            this.ClientSize = new Size(640, 420);
            var view = (Control)control;
            view.Dock = DockStyle.Fill;
            this.Controls.Add(view);
        }

        public IDiagnosisMonitorControl Control { get; }
    }
}
