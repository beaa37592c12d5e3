using System.Drawing;
using System.Windows.Forms;
using Lanrovel.Engineering.Customization.Contracts.Services;

namespace Lanrovel.SmartMotor
{
  /// <summary>
  /// The configuration window of Smart Motor, titled with the product name of the customization.
  /// </summary>
  public class MainForm : Form
  {
    public MainForm(ICustomization customization, string[] args)
    {
      this.Text = customization.ProductName;
      this.ClientSize = new Size(640, 480);
      this.StartPosition = FormStartPosition.CenterScreen;
    }
  }
}
