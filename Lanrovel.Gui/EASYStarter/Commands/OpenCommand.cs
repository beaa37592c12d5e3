using System;
using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.DialogsService.Contracts.Services;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Opens a project file in place of the current project; a file that cannot be opened is reported and the project stays.</summary>
    public class OpenCommand : ProjectFileCommand
    {
        public OpenCommand()
            : base(Keys.Control | Keys.O)
        {
        }

        public override void Execute(object parameter)
        {
            string fileName = FileName(parameter, true);
            if (fileName == null)
            {
                return;
            }

            try
            {
                ProjectManager.Open(fileName);
            }
            catch (Exception e)
            {
                SystemManager.GetService<IDialogsService>().ShowError(e.Message);
            }
        }
    }
}
