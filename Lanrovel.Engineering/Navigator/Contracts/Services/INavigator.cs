using Lanrovel.Model.ProjectManager;

namespace Lanrovel.Engineering.Navigator.Contracts.Services
{
    /// <summary>The project tree of the tool: the element the user works on.</summary>
    public interface INavigator
    {
        /// <summary>The element selected last; null when none is.</summary>
        IProjectElement SelectedElement { get; }

        void SelectElement(IProjectElement element);
    }
}
