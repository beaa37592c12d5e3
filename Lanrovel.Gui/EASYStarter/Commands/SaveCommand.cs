using System.Windows.Forms;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Saves the project to its file; a project without one is saved as the file the user names.</summary>
    public class SaveCommand : ProjectFileCommand
    {
        public SaveCommand()
            : base(Keys.Control | Keys.S)
        {
        }

        public override void Execute(object parameter)
        {
            string fileName = ProjectManager.FileName ?? FileName(parameter, false);
            if (fileName != null)
            {
                ProjectManager.Save(fileName, false);
            }
        }
    }
}
