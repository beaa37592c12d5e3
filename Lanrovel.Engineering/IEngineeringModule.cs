namespace Lanrovel.Engineering
{
    /// <summary>
    /// A part of the engineering system: it registers the services it provides when the modules
    /// container starts it, and is initialized once all modules have registered theirs.
    /// </summary>
    public interface IEngineeringModule
    {
        void AddServices(EngineeringServicesContainer services);

        void Initialize();
    }
}
