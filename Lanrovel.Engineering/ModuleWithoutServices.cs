namespace Lanrovel.Engineering
{
    /// <summary>
    /// A module whose services the repository holds none of, and that no caller asks for: it
    /// registers nothing and has nothing to initialize.
    /// </summary>
    public abstract class ModuleWithoutServices : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
        }

        public void Initialize()
        {
        }
    }
}
