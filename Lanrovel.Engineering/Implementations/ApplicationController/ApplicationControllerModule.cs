using Lanrovel.Engineering;
using Lanrovel.Engineering.ApplicationController.Contracts.Services;

namespace Lanrovel.Implementations.ApplicationController
{
    /// <summary>Registers the application controller.</summary>
    public class ApplicationControllerModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IApplicationController, ApplicationController>();
        }

        public void Initialize()
        {
        }
    }
}
