using Lanrovel.Engineering.FactorySettings.Contracts.FunctionExtensions;
using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>
    /// Resets the selected device to its factory settings, through its factory settings function
    /// extension, with the reset options its option control offers first.
    /// </summary>
    public class ResetDeviceCommand : CommandBase
    {
        public override bool CanExecute(object parameter)
        {
            IDevice device = SelectedDevice;
            IFactorySettingsFunctionExtension factorySettings = FunctionStrategy<IFactorySettingsFunctionExtension>(device);
            return factorySettings != null && (IsOnline(device) ? factorySettings.CanFactorySettings : factorySettings.CanFactorySettingsOffline);
        }

        public override void Execute(object parameter)
        {
            IDevice device = SelectedDevice;
            IFactorySettingsFunctionExtension factorySettings = FunctionStrategy<IFactorySettingsFunctionExtension>(device);

            // The transfer takes the options chosen in the option control; made here, it holds the first ones.
            _ = factorySettings.GetResetOptionControl;
            Run(factorySettings.GetFactorySettingsTransfer(device));
        }
    }
}
