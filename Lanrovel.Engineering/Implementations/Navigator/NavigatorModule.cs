/*
 * Registers Navigator as the INavigator service in the engineering services container; Initialize
 * has nothing to do.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.Navigator.Contracts.Services;

namespace Lanrovel.Implementations.Navigator
{
    /// <summary>Registers the navigator.</summary>
    public class NavigatorModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<INavigator, Navigator>();
        }

        public void Initialize()
        {
        }
    }
}
