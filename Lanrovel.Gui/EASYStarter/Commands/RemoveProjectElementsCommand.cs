using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.ApplicationLogic.Contracts.Services;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.ProjectManager.Contracts.Services;
using Lanrovel.Model.Device;
using Lanrovel.Model.ProjectManager;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>
    /// Takes the selected element from the project; a device is disconnected and taken from the
    /// tool's devices too. Nothing is selected afterwards.
    /// </summary>
    public class RemoveProjectElementsCommand : CommandBase
    {
        public RemoveProjectElementsCommand()
            : base(Keys.Delete)
        {
        }

        public override bool CanExecute(object parameter)
        {
            IProjectElement element = Navigator?.SelectedElement;
            return element != null && element != SystemManager.GetService<IProjectManager>().CurrentProject;
        }

        public override void Execute(object parameter)
        {
            IProjectElement element = Navigator.SelectedElement;
            if (element is IDevice device)
            {
                SystemManager.GetService<IConnectionManager>().Disconnect(device);
                SystemManager.GetService<IApplicationLogic>().RemoveDevice(device);
            }
            else
            {
                SystemManager.GetService<IProjectManager>().Remove(element);
            }

            Navigator.SelectElement(null);
        }
    }
}
