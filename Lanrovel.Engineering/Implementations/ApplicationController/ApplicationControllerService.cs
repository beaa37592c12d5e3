using Lanrovel.Engineering.ApplicationController.Contracts.Services;

namespace Lanrovel.Implementations.ApplicationController
{
    /// <summary>The application controller of an engineering tool that runs on its own.</summary>
    internal sealed class ApplicationControllerService : IApplicationController
    {
        public ApplicationFrames ApplicationFrame => ApplicationFrames.Standard;
    }
}
