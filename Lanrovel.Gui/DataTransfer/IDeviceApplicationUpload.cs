using System.Collections.Generic;
using System.Windows.Forms;
using Engineering.ComponentModel.FunctionStrategies;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.SafetyEditor.Contracts.Model;

namespace Lanrovel.Gui.DataTransfer
{
    /// <summary>Uploads the device application (parameter set and safety data) of the context device, which the tool then writes into a device application file.</summary>
    public interface IDeviceApplicationUpload : IFunctionStrategy
    {
        /// <summary>Uploads with its progress in a window; true when the upload succeeded.</summary>
        bool Upload(IWin32Window owner);

        /// <summary>The parameter values of the last upload that succeeded.</summary>
        IEnumerable<IParameterValue> ParameterValues { get; }

        /// <summary>The safety data of the last upload that succeeded; null where the device has none.</summary>
        ISafetyData SafetyData { get; }
    }
}
