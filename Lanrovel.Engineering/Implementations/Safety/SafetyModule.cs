/*
 * Registers SafetyManager as the implementation of ISafetyManager in the engineering service
 * container; Initialize has nothing further to do.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.SafetyEditor.Contracts.Services;

namespace Lanrovel.Implementations.Safety
{
    /// <summary>Registers the safety manager.</summary>
    public class SafetyModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<ISafetyManager, SafetyManager>();
        }

        public void Initialize()
        {
        }
    }
}
