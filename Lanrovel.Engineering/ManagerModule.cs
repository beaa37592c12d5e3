using System;

namespace Lanrovel.Engineering
{
    /// <summary>
    /// A module that registers a manager service; when initialized, it hands the manager to the
    /// start-up's registration (the strategies, factories or adapters the manager holds).
    /// </summary>
    public abstract class ManagerModule<TManager> : IEngineeringModule
        where TManager : class
    {
        private readonly Action<TManager> register;

        protected ManagerModule(Action<TManager> register)
        {
            this.register = register;
        }

        public abstract void AddServices(EngineeringServicesContainer services);

        public void Initialize()
        {
            this.register?.Invoke(SystemManager.GetService<TManager>());
        }
    }
}
