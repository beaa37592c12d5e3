namespace Lanrovel.Engineering.ApplicationController.Contracts.Services
{
    /// <summary>The state of the running tool.</summary>
    public interface IApplicationController
    {
        bool IsSwitchSet(ApplicationSwitches applicationSwitch);
    }
}
