/*
 * Holds the project element selected last; it is null until SelectElement is first called, and
 * selecting null clears it.
 */
using Lanrovel.Engineering.Navigator.Contracts.Services;
using Lanrovel.Model.ProjectManager;

namespace Lanrovel.Implementations.Navigator
{
    /// <summary>Keeps the selected element of the project.</summary>
    internal sealed class Navigator : INavigator
    {
        public IProjectElement SelectedElement { get; private set; }

        public void SelectElement(IProjectElement element)
        {
            this.SelectedElement = element;
        }
    }
}
