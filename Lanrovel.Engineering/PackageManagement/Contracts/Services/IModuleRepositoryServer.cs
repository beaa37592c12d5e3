namespace Lanrovel.Engineering.PackageManagement.Contracts.Services
{
    /// <summary>Keeps the installed modules of the engineering tools and the processes that use them.</summary>
    public interface IModuleRepositoryServer
    {
        /// <summary>Notes a process that uses the modules.</summary>
        void RegisterProcess(int processId);
    }
}
