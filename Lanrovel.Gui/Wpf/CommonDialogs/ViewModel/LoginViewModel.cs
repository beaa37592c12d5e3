using Lanrovel.Engineering.WpfInfrastructure;

namespace Lanrovel.Wpf.CommonDialogs.ViewModel
{
    /// <summary>The login dialog's message and the user name and password it asks for.</summary>
    public class LoginViewModel : BindableObject
    {
        public LoginViewModel(string message)
        {
            this.Message = message;
        }

        public string Message { get; }

        /// <summary>Whether the dialog leaves out its button to go on without a login.</summary>
        public bool HideSkip { get; set; }

        public bool HideCancel { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }
}
