using System.Windows.Forms;
using Engineering.ComponentModel.FunctionStrategies;
using Lanrovel.Model.Device;

namespace Lanrovel.Gui.FunctionExtensions
{
    /// <summary>Takes the data of a device into another device of the project.</summary>
    public interface IExportDataFunctionExtension : IFunctionStrategy
    {
        object Context { get; set; }

        bool SupportsExportAllData(IDevice device);

        /// <summary>Lets the user pick the device to take the data to and takes the device's data there.</summary>
        void ExportAllData(IWin32Window owner, IDevice device);
    }
}
