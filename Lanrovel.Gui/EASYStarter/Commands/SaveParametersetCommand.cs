using Lanrovel.Engineering;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Saves the parameter set of the selected online device in its memory, through the parameter set saving.</summary>
    public class SaveParametersetCommand : CommandBase
    {
        private static ISaveParameterSet SaveParameterSet => SystemManager.GetService<ISaveParameterSet>();

        public override bool CanExecute(object parameter)
        {
            IDevice device = SelectedDevice;
            return IsOnline(device) && SaveParameterSet?.CanSaveParameterSet(device) == true;
        }

        public override void Execute(object parameter)
        {
            Run(SaveParameterSet.GetSaveParameterSetTransfer(SelectedDevice));
        }
    }
}
