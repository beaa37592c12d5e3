using Lanrovel.Engineering.ApplicationController.Contracts.Services;

namespace Lanrovel.Implementations.ApplicationController
{
    /// <summary>
    /// The application controller of an engineering tool that runs on its own. The tools of this
    /// repository generate no Codesys projects, so no switch is ever set.
    /// </summary>
    internal sealed class ApplicationControllerService : IApplicationController
    {
        public ApplicationFrames ApplicationFrame => ApplicationFrames.Standard;

        public bool IsSwitchSet(ApplicationSwitches applicationSwitch)
        {
            return false;
        }
    }
}
