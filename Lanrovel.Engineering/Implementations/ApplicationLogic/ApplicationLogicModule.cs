/*
 * Maps IApplicationLogic to ApplicationLogic in the service container; Initialize has no work.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.ApplicationLogic.Contracts.Services;

namespace Lanrovel.Implementations.ApplicationLogic
{
    /// <summary>Registers the application logic.</summary>
    public class ApplicationLogicModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IApplicationLogic, ApplicationLogic>();
        }

        public void Initialize()
        {
        }
    }
}
