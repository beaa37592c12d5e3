/*
 * Always executable. Each Execute flips the monitor view's visibility and sets the device list to
 * the opposite, so after any call exactly one of the two is shown, even if both were visible or
 * both hidden before.
 */
using Lanrovel.Engineering.WpfInfrastructure;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Switches the main window between its device list and its monitor view.</summary>
    public class ChangeViewsCommand : CommandBase
    {
        private readonly IMainWindowView view;

        public ChangeViewsCommand(IMainWindowView view)
        {
            this.view = view;
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }

        public override void Execute(object parameter)
        {
            bool showMonitor = !this.view.MonitorViewIsVisible;
            this.view.MonitorViewIsVisible = showMonitor;
            this.view.DeviceListIsVisible = !showMonitor;
        }
    }
}
