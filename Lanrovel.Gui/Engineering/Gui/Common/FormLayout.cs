using System.Drawing;
using System.Windows.Forms;

namespace Lanrovel.Engineering.Gui.Common
{
    /// <summary>The common layout of the tools' dialogs.</summary>
    public static class FormLayout
    {
        private const int Margin = 8;

        /// <summary>
        /// Puts OK and Cancel buttons at the bottom right of the dialog: Enter presses OK, Escape
        /// cancels and closes it. OK leaves the dialog's result to its click handlers.
        /// </summary>
        public static Button InitializeOkCancelDialog(Form form)
        {
            var cancel = new Button { Name = "buttonCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            var ok = new Button { Name = "buttonOk", Text = "OK", Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            Size client = form.ClientSize;
            cancel.Location = new Point(client.Width - cancel.Width - Margin, client.Height - cancel.Height - Margin);
            ok.Location = new Point(cancel.Left - ok.Width - Margin, cancel.Top);
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            return ok;
        }
    }
}
