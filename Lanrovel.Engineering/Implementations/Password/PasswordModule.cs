using Lanrovel.Engineering;

namespace Lanrovel.Implementations.Password
{
    /// <summary>The module of the password manager; the Application Loader asks for no service of it.</summary>
    public class PasswordModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
        }

        public void Initialize()
        {
        }
    }
}
