using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.FunctionStrategies;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>
    /// Resets the fault of the selected online device: through its family's error reset where it
    /// has one, else through the device model's reset (CiA 402 controlword) of axis 0.
    /// </summary>
    public class ResetErrorCommand : CommandBase
    {
        public override bool CanExecute(object parameter)
        {
            return IsOnline(SelectedDevice);
        }

        public override void Execute(object parameter)
        {
            IDevice device = SelectedDevice;
            IResetErrorFunctionStrategy strategy = FunctionStrategy<IResetErrorFunctionStrategy>(device);
            if (strategy != null)
            {
                strategy.ResetError(device, strategy.GetAxis(device));
            }
            else
            {
                SystemManager.GetService<IResetError>().ResetError(device, 0);
            }
        }
    }
}
