/*
 * Maps IApplicationDataProvider to ApplicationDataProvider in the service container; Initialize
 * has no work.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.ApplicationData.Contracts.Services;

namespace Lanrovel.Implementations.ApplicationData
{
    /// <summary>Registers the application data provider.</summary>
    public class ApplicationDataModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IApplicationDataProvider, ApplicationDataProvider>();
        }

        public void Initialize()
        {
        }
    }
}
