using Lanrovel.Engineering;

namespace Lanrovel.Implementations.ApplicationLogic
{
    /// <summary>The module of the application logic; the Application Loader asks for no service of it.</summary>
    public class ApplicationLogicModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
        }

        public void Initialize()
        {
        }
    }
}
