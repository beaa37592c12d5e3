using Lanrovel.Gui.FunctionExtensions;
using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Takes the data of the selected device to another device, through the device's export function extension.</summary>
    public class ExportCommand : CommandBase
    {
        public override bool CanExecute(object parameter)
        {
            IDevice device = SelectedDevice;
            return FunctionStrategy<IExportDataFunctionExtension>(device)?.SupportsExportAllData(device) == true;
        }

        public override void Execute(object parameter)
        {
            IDevice device = SelectedDevice;
            FunctionStrategy<IExportDataFunctionExtension>(device).ExportAllData(null, device);
        }
    }
}
