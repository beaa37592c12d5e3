using System.Windows.Forms;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Saves a copy of the project to another file; the project keeps its own file.</summary>
    public class SaveCopyAsCommand : ProjectFileCommand
    {
        public SaveCopyAsCommand()
            : base(Keys.Control | Keys.Shift | Keys.S, Keys.F12)
        {
        }

        public override void Execute(object parameter)
        {
            string fileName = FileName(parameter, false);
            if (fileName != null)
            {
                ProjectManager.Save(fileName, true);
            }
        }
    }
}
