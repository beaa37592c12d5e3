using Lanrovel.Engineering;

namespace Lanrovel.Implementations.ApplicationController
{
    /// <summary>The module of the application controller; the Application Loader asks for no service of it.</summary>
    public class ApplicationControllerModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
        }

        public void Initialize()
        {
        }
    }
}
