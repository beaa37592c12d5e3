using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lanrovel.SmartMotor
{
  /// <summary>
  /// Tells the user of an unhandled exception: its type and message, and the file its details
  /// were written to.
  /// </summary>
  public class UnhandledExceptionForm : Form
  {
    private readonly Label messageLabel = new Label { Dock = DockStyle.Fill, Padding = new Padding(8) };

    public UnhandledExceptionForm()
    {
      var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
      this.Text = "Unhandled Exception";
      this.ClientSize = new Size(480, 200);
      this.StartPosition = FormStartPosition.CenterScreen;
      this.AcceptButton = okButton;
      this.Controls.Add(this.messageLabel);
      this.Controls.Add(okButton);
    }

    public void Initialize(Exception exception, string fileName)
    {
      this.messageLabel.Text = string.Format("{0}: {1}{2}{2}The details were written to {3}",
                                             exception.GetType().FullName, exception.Message, Environment.NewLine, fileName);
    }
  }
}
