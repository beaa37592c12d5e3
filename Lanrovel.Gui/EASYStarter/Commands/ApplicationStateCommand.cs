using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Sets the state of the application (PLC program) of the selected online device, where the device lets it be set.</summary>
    public abstract class ApplicationStateCommand : CommandBase
    {
        private readonly ApplicationState state;

        protected ApplicationStateCommand(ApplicationState state)
        {
            this.state = state;
        }

        private static IApplicationState ApplicationStates => SystemManager.GetService<IApplicationState>();

        public override bool CanExecute(object parameter)
        {
            IDevice device = SelectedDevice;
            return IsOnline(device) && ApplicationStates?.HasApplicationState(device) == ApplicationStateAccess.ReadWrite;
        }

        public override void Execute(object parameter)
        {
            ApplicationStates.SetApplicationState(SelectedDevice, this.state);
        }
    }
}
