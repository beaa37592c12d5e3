namespace Lanrovel.Engineering.DialogsService.Contracts.Services
{
    /// <summary>The dialogs in which the tool asks the user.</summary>
    public interface IDialogsService
    {
        /// <summary>The file the user picks to open (filter as Windows Forms' file dialogs take it); null when the user cancels.</summary>
        string AskOpenFileName(string filter);

        /// <summary>The file the user names to save to; null when the user cancels.</summary>
        string AskSaveFileName(string filter);

        /// <summary>Tells the user of an error.</summary>
        void ShowError(string text);
    }
}
