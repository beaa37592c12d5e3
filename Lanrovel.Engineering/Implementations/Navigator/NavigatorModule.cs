using Lanrovel.Engineering;

namespace Lanrovel.Implementations.Navigator
{
    /// <summary>The module of the navigator; the Application Loader asks for no service of it.</summary>
    public class NavigatorModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
        }

        public void Initialize()
        {
        }
    }
}
