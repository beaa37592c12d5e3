using System.Collections.Generic;

namespace Lanrovel.Engineering
{
    /// <summary>
    /// The modules of the engineering system, in the order they were added. Starting registers the
    /// services of each module not started yet; initializing starts first, so modules may be
    /// initialized before or after <see cref="SystemManager.Startup"/>.
    /// </summary>
    public class EngineeringModulesContainer
    {
        private readonly List<IEngineeringModule> modules = new List<IEngineeringModule>();
        private readonly EngineeringServicesContainer services = new EngineeringServicesContainer();
        private int startedCount;
        private int initializedCount;

        internal EngineeringModulesContainer()
        {
        }

        public EngineeringModulesContainer Add(IEngineeringModule module)
        {
            lock (this.modules)
            {
                this.modules.Add(module);
            }

            return this;
        }

        public void InitializeModules()
        {
            lock (this.modules)
            {
                this.Start();
                for (; this.initializedCount < this.modules.Count; this.initializedCount++)
                {
                    this.modules[this.initializedCount].Initialize();
                }
            }
        }

        internal void Start()
        {
            lock (this.modules)
            {
                for (; this.startedCount < this.modules.Count; this.startedCount++)
                {
                    this.modules[this.startedCount].AddServices(this.services);
                }
            }
        }
    }
}
