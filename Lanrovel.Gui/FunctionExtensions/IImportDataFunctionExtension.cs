using System.Windows.Forms;
using Engineering.ComponentModel.FunctionStrategies;
using Lanrovel.Model.Device;

namespace Lanrovel.Gui.FunctionExtensions
{
    /// <summary>Brings the data of another device of the project into a device.</summary>
    public interface IImportDataFunctionExtension : IFunctionStrategy
    {
        object Context { get; set; }

        bool SupportsImportParameterset(IDevice device);

        bool SupportsImportAllData(IDevice device);

        /// <summary>Lets the user pick the device to take the data from and brings its data into the device.</summary>
        void ImportAllData(IWin32Window owner, IDevice device);
    }
}
