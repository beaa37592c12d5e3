using System.Collections.Generic;
using System.Linq;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies.FactorySettings
{
    /// <summary>
    /// The reset options of a Motec drive: those of the drive, then those of the modules plugged into
    /// it (its communication and terminal modules), from the group "FactorySettings" of each module's
    /// description.
    /// </summary>
    internal class ResetOptionsControl8400Motec : ResetOptionsControl8400
    {
        public ResetOptionsControl8400Motec(object context)
            : base(context)
        {
        }

        protected override IEnumerable<CodeId> GetCommands(IDevice device)
        {
            var descriptions = SystemManager.GetService<ILxdDescriptionManager>();
            return base.GetCommands(device)
                .Concat(SystemManager.GetService<IDeviceModuleManager>().GetDeviceModules(device).SelectMany(module => Commands(descriptions.GetLxd(module))))
                .Distinct()
                .ToList();
        }
    }
}
