using Lanrovel.Engineering.ApplicationController.Contracts.Services;

namespace Lanrovel.Implementations.ApplicationController
{
    /// <summary>
    /// The switches of the running tool. The tools of this repository generate no Codesys
    /// projects, so no switch is ever set.
    /// </summary>
    internal sealed class ApplicationController : IApplicationController
    {
        public bool IsSwitchSet(ApplicationSwitches applicationSwitch)
        {
            return false;
        }
    }
}
