using System.Collections.Generic;
using System.Windows.Forms;

namespace Lanrovel.Gui.Wizard
{
    /// <summary>
    /// A wizard: a list of pages to navigate, the control of the current page and the buttons;
    /// its controller decides what the buttons do.
    /// </summary>
    public interface IWizard
    {
        void Initialize(IWizardController controller);

        int NavigationIndex { get; set; }

        bool BackEnabled { get; set; }

        bool NextEnabled { get; set; }

        bool CancelEnabled { get; set; }

        bool FinishEnabled { get; set; }

        bool FinishVisible { get; set; }

        bool StartVisible { get; set; }

        bool StartEnabled { get; set; }

        void SetNavigation(IList<string> navigationTexts, int navigationIndex);

        void SetControl(Control control);

        /// <summary>Shows the page at the index as enabled or disabled in the navigation list.</summary>
        void SwitchActiveState(bool enabled, int index);
    }
}
