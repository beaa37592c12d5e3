using System.Collections.Generic;
using Lanrovel.Engineering.PackageManagement.Contracts.Services;

namespace Lanrovel.Implementations.ModuleRepository
{
    /// <summary>
    /// The module repository of this machine: it keeps the processes that use the modules.
    /// </summary>
    public class ModuleRepositoryServer : IModuleRepositoryServer
    {
        private readonly List<int> processIds = new List<int>();

        public void RegisterProcess(int processId)
        {
            lock (this.processIds)
            {
                if (!this.processIds.Contains(processId))
                {
                    this.processIds.Add(processId);
                }
            }
        }
    }
}
