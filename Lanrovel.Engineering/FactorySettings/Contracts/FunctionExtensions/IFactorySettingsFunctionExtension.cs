using System;
using System.Windows.Forms;
using Engineering.ComponentModel.FunctionStrategies;
using Lanrovel.Engineering.FactorySettings.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.FactorySettings.Contracts.FunctionExtensions
{
    /// <summary>Resets a device to its factory settings, with the options the user picks in its control.</summary>
    public interface IFactorySettingsFunctionExtension : IFunctionStrategy
    {
        object Context { get; set; }

        /// <summary>Whether the device's factory settings can be loaded while it is online.</summary>
        bool CanFactorySettings { get; }

        /// <summary>Whether they can be loaded into the offline device of the project.</summary>
        bool CanFactorySettingsOffline { get; }

        /// <summary>The control in which the user picks the reset options for the context device.</summary>
        Control GetResetOptionControl { get; }

        /// <summary>The transfer that loads the factory settings with the options picked.</summary>
        IFactorySettingsTransfer GetFactorySettingsTransfer(IDevice device);

        /// <summary>Raised when the user changes the options.</summary>
        event EventHandler<ResetOptionsEventArgs> ResetOptionChanged;
    }
}
