using System.Collections.Generic;
using Lanrovel.Engineering.Parameter.Contracts.Model;

namespace Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies.FactorySettings
{
    /// <summary>The reset options picked: the device commands that load the factory settings, in their order.</summary>
    public class ResetOptionSelection8400
    {
        public ResetOptionSelection8400(IEnumerable<CodeId> commands)
        {
            this.Commands = new ReadOnlyCollection<CodeId>(commands);
        }

        public ReadOnlyCollection<CodeId> Commands { get; }
    }
}
