/*
 * Registers the GCI manager implementation under IGciManager in the engineering services
 * container; Initialize has nothing to do.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.GciManager.Contracts.Services;

namespace Lanrovel.Implementations.GciManager
{
    /// <summary>Registers the GCI manager.</summary>
    public class GciModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IGciManager, GciManager>();
        }

        public void Initialize()
        {
        }
    }
}
