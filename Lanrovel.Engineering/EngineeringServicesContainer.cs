namespace Lanrovel.Engineering
{
    /// <summary>
    /// Takes the services a module provides. Each implementation is created on first request, with
    /// its [Dependency] properties filled, and one instance serves all of its interfaces.
    /// </summary>
    public class EngineeringServicesContainer
    {
        internal EngineeringServicesContainer()
        {
        }

        public EngineeringServicesContainer Add<TInterface, TImplementation>()
            where TImplementation : TInterface
        {
            SystemManager.RegisterImplementation(typeof(TInterface), typeof(TImplementation));
            return this;
        }
    }
}
