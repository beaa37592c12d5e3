using System.Windows.Forms;
using Lanrovel.Gui.Wizard;

namespace Lanrovel.OSLoader
{
    /// <summary>What a page control asks of the wizard it is shown in.</summary>
    internal static class WizardPageHelper
    {
        /// <summary>The controller of the wizard that shows the control; null before it is shown.</summary>
        public static IWizardController GetController(Control control)
        {
            for (Control parent = control; parent != null; parent = parent.Parent)
            {
                if (parent is WizardControl wizard)
                {
                    return wizard.Controller;
                }
            }

            return null;
        }
    }
}
