using Lanrovel.Gui.FunctionExtensions;
using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Brings the data of another device into the selected device, through the device's import function extension.</summary>
    public class ImportCommand : CommandBase
    {
        public override bool CanExecute(object parameter)
        {
            IDevice device = SelectedDevice;
            return FunctionStrategy<IImportDataFunctionExtension>(device)?.SupportsImportAllData(device) == true;
        }

        public override void Execute(object parameter)
        {
            IDevice device = SelectedDevice;
            FunctionStrategy<IImportDataFunctionExtension>(device).ImportAllData(null, device);
        }
    }
}
