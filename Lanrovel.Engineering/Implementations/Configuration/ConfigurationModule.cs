/*
 * Maps IConfiguration to ProgramConfiguration in the service container; Initialize has no work.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.Configuration.Contracts.Services;

namespace Lanrovel.Implementations.Configuration
{
    /// <summary>The module of the program settings.</summary>
    public class ConfigurationModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IConfiguration, ProgramConfiguration>();
        }

        public void Initialize()
        {
        }
    }
}
