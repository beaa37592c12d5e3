namespace Lanrovel.Engineering.ApplicationController.Contracts.Services
{
    /// <summary>What the running application is.</summary>
    public interface IApplicationController
    {
        /// <summary>The frame the application runs in.</summary>
        ApplicationFrames ApplicationFrame { get; }

        bool IsSwitchSet(ApplicationSwitches applicationSwitch);
    }
}
