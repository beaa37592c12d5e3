using System.Windows.Forms;

namespace Lanrovel.Gui.Wizard
{
    /// <summary>A page of a wizard: its text in the navigation list, its control and its hooks.</summary>
    public interface IDefaultWizardEntry
    {
        string NavigationText { get; }

        Control WizardControl { get; }

        void BeforeShow();

        void AfterShow();

        void BeforeHide();

        void AfterHide();

        void Cancel();

        void Finish();

        bool ShowBackButton { get; set; }

        bool ShowNextButton { get; set; }

        bool ShowBackToStartButton { get; set; }
    }
}
