using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lanrovel.Gui.ParameterToolbox
{
    /// <summary>A panel under a header with its text; a click on the header folds it to the header or opens it to its expanded height.</summary>
    public class ExpandablePanel : Panel
    {
        private readonly Label header = new Label { Dock = DockStyle.Top, Height = 20, BackColor = SystemColors.ControlDark, ForeColor = SystemColors.ControlLightLight };

        public ExpandablePanel()
        {
            this.header.Font = new Font(this.header.Font, FontStyle.Bold);
            this.header.Click += (sender, e) => this.Height = this.Height == this.ExpandedHeight ? this.header.Height : this.ExpandedHeight;
            this.Controls.Add(this.header);
        }

        public int ExpandedHeight { get; set; }

        protected override void OnTextChanged(EventArgs e)
        {
            this.header.Text = this.Text;
            base.OnTextChanged(e);
        }
    }
}
