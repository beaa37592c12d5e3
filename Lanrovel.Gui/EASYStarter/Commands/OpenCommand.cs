using System.Windows.Forms;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Opens a project file in place of the current project.</summary>
    public class OpenCommand : ProjectFileCommand
    {
        public OpenCommand()
            : base(Keys.Control | Keys.O)
        {
        }

        public override void Execute(object parameter)
        {
            string fileName = FileName(parameter, true);
            if (fileName != null)
            {
                ProjectManager.Open(fileName);
            }
        }
    }
}
