/*
 * A base for commands that each set one fixed ControllerState, given by the subclass constructor.
 * CanExecute requires the selected device to be online and the controller-state service to report
 * that the device has a controller state; a missing service makes it false. Execute uses the
 * service without a null check, so it relies on CanExecute having returned true.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Sets the controller state of the selected online device, where the device has one.</summary>
    public abstract class ControllerStateCommand : CommandBase
    {
        private readonly ControllerState state;

        protected ControllerStateCommand(ControllerState state)
        {
            this.state = state;
        }

        private static IControllerState ControllerStates => SystemManager.GetService<IControllerState>();

        public override bool CanExecute(object parameter)
        {
            IDevice device = SelectedDevice;
            return IsOnline(device) && ControllerStates?.HasControllerState(device) == true;
        }

        public override void Execute(object parameter)
        {
            ControllerStates.SetControllerState(SelectedDevice, this.state);
        }
    }
}
