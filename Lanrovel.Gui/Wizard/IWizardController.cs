namespace Lanrovel.Gui.Wizard
{
    /// <summary>What a wizard's buttons do; the pages call <see cref="RefreshNavigationButtons"/> when their input changes.</summary>
    public interface IWizardController
    {
        void Initialize(IWizard wizard);

        void Back();

        void Next();

        void Cancel();

        void Finish();

        void GotoStart();

        void RefreshNavigationButtons();
    }
}
