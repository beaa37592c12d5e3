/*
 * Shows Windows Forms file dialogs and error message boxes for the dialogs service. The file
 * dialogs return the chosen path, or null when the user does not confirm with OK.
 */
using System.Windows.Forms;
using Lanrovel.Engineering.DialogsService.Contracts.Services;

namespace Lanrovel.Implementations.DialogsService
{
    /// <summary>Asks with the file dialogs of Windows Forms; errors in a message box.</summary>
    internal sealed class FileDialogs : IDialogsService
    {
        public string AskOpenFileName(string filter)
        {
            // The filter uses the Windows Forms "Description|*.ext" pattern; a malformed one makes
            // the Filter setter throw.
            return Ask(new OpenFileDialog { Filter = filter });
        }

        public string AskSaveFileName(string filter)
        {
            return Ask(new SaveFileDialog { Filter = filter });
        }

        public void ShowError(string text)
        {
            MessageBox.Show(text, null, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private static string Ask(FileDialog dialog)
        {
            // The using disposes the dialog, which the calling method created, after the answer
            // has been read.
            using (dialog)
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            }
        }
    }
}
