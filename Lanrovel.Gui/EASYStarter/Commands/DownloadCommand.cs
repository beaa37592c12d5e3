/*
 * Reads the downloadable parameters of the project device linked to the selected online device,
 * drops reads that failed, and passes the rest as set 0 to the online device's parameter set
 * download strategy. CanExecute requires the device to be online, linked to a project device, and
 * to have a strategy that reports a parameter set download.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Strategies;
using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>
    /// Downloads the values of the project device's downloadable parameters to the selected online
    /// device, through its parameter set download.
    /// </summary>
    public class DownloadCommand : ParameterSetTransferCommand
    {
        public override bool CanExecute(object parameter)
        {
            IDevice device = SelectedDevice;
            return IsOnline(device) && Links.HasLink(device) && Strategy<IParameterSetDownload>(device)?.HasParameterSetDownload == true;
        }

        public override void Execute(object parameter)
        {
            IDevice device = SelectedDevice;
            IDevice projectDevice = Links.GetLinkedDevice(device);
            // Reads are taken from the linked project device, not from the online one; results
            // that report an error are dropped without notice.
            IEnumerable<IParameterValue> kept = ParameterManager
                .Read(ParameterManager.GetParameters(projectDevice).Where(projectParameter => projectParameter.Attributes.IsDownloadable()))
                .Where(read => !read.HasError)
                .Select(read => read.ParameterValue);
            // All values go into one set under key 0, matching the set number 0 passed to
            // DownloadParameterSet.
            var values = new Dictionary<int, ReadOnlyCollection<IParameterValue>> { { 0, new ReadOnlyCollection<IParameterValue>(ValuesOf(device, kept)) } };
            Strategy<IParameterSetDownload>(device).DownloadParameterSet(0, values, new TracedNotification());
        }
    }
}
