using Lanrovel.Model.ProjectManager;

namespace Lanrovel.Engineering.Navigator.Contracts.Services
{
    /// <summary>The project tree of the tool: the element the user works on.</summary>
    public interface INavigator
    {
        void SelectElement(IProjectElement element);
    }
}
