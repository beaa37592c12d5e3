using System;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Implementations.Device;
using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>
    /// Switches the optical tracking of the selected online device (it blinks, to be found) on or
    /// off, through the code of its description's group "OpticalTracking": 1 while it blinks.
    /// </summary>
    public class OpticalTrackingCommand : CommandBase
    {
        private const string Function = "OpticalTracking";

        public override bool CanExecute(object parameter)
        {
            IDevice device = SelectedDevice;
            return IsOnline(device) && FunctionParameters.Get(device, Function) != null;
        }

        public override void Execute(object parameter)
        {
            IDevice device = SelectedDevice;
            IParameterValue tracking = SystemManager.GetService<IParameterManager>().Read(FunctionParameters.Get(device, Function)).ParameterValue;
            FunctionParameters.Write(device, Function, Convert.ToInt32(tracking?.Value ?? 0) == 1 ? 0 : 1);
        }
    }
}
