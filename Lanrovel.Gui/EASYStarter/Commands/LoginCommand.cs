/*
 * Shows a modal login window for the selected connected device and, only when the dialog returns
 * true, puts the entered credentials on its connection and has the security service authenticate.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Security.Contracts.Services;
using Lanrovel.Engineering.WpfInfrastructure;
using Lanrovel.Wpf.CommonDialogs.View;
using Lanrovel.Wpf.CommonDialogs.ViewModel;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>
    /// Logs in to the selected online device where it offers security functions: the user's
    /// credentials go to its connection, and the security service authenticates with them.
    /// </summary>
    public class LoginCommand : CommandBase
    {
        /// <summary>
        /// Resolved on every access; null without a registered security service, which CanExecute
        /// handles with the null-conditional check.
        /// </summary>
        private static ISecurityService Security => SystemManager.GetService<ISecurityService>();

        public override bool CanExecute(object parameter)
        {
            return IsOnline(SelectedDevice) && Security?.ProvidesSecurityFunctions(SelectedDevice) == true;
        }

        public override void Execute(object parameter)
        {
            IConnection connection = SystemManager.GetService<IConnectionManager>().GetConnection(SelectedDevice);
            var login = new LoginViewModel("Log in to the device") { HideSkip = true };
            var window = new LoginWindow { DataContext = login };
            WindowInteropProvider.SetOwnerFromMainForm(window);
            // Any result other than true leaves the connection's credentials untouched.
            if (window.ShowDialog() == true)
            {
                // Must precede the authentication, which receives only the connection.
                connection.Credentials = new Credentials(login.Username, login.Password);
                Security.AuthenticateOnTheDevice(connection);
            }
        }
    }
}
