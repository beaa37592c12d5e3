using Lanrovel.Model.ProjectManager;

namespace Lanrovel.Engineering.ProjectManager.Contracts.Services
{
    /// <summary>Creates elements of the project.</summary>
    public interface IObjectFactory
    {
        IOnlineFolder CreateOnlineFolder(string name);
    }
}
