using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.DialogsService.Contracts.Services;
using Lanrovel.Engineering.ProjectManager.Contracts.Services;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>
    /// A command on the project's file through the project manager. The file is the command's
    /// parameter where the view gives one, else the dialogs service asks the user for it.
    /// </summary>
    public abstract class ProjectFileCommand : CommandBase
    {
        private const string Filter = "Projects (*.xml)|*.xml|All files (*.*)|*.*";

        protected ProjectFileCommand(Keys shortcut, Keys alternateShortcut = Keys.None)
            : base(shortcut, alternateShortcut)
        {
        }

        protected static IProjectManager ProjectManager => SystemManager.GetService<IProjectManager>();

        public override bool CanExecute(object parameter)
        {
            return ProjectManager != null;
        }

        /// <summary>The file given, or the one the user picks; null when the user cancels.</summary>
        protected static string FileName(object parameter, bool toOpen)
        {
            IDialogsService dialogs = SystemManager.GetService<IDialogsService>();
            return parameter as string ?? (toOpen ? dialogs.AskOpenFileName(Filter) : dialogs.AskSaveFileName(Filter));
        }
    }
}
