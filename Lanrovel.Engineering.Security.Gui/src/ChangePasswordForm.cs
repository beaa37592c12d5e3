/*
 * Lets the user set a new device password through two hosted WPF password controls. VerifyPassword
 * checks the new password against the security service's rules for the device's current user, then
 * requires the confirmation to match. Every change in either field re-runs that check to enable or
 * disable OK, and OK checks once more before asking the service to change the password. Validation
 * and service errors share one error panel. The controls are created in Load, so VerifyPassword
 * can only run after the form has loaded.
 */
using System;
using System.Windows;
using System.Windows.Forms;

using Lanrovel.Common.Controls.Password;
using Lanrovel.Engineering.Gui.Common;
using Lanrovel.Engineering.Security.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Security.Gui
{
    public partial class ChangePasswordForm : Form
    {

#region Fields

        private readonly IDevice _device;
        private readonly Button _buttonOk;
        /// <summary>
        /// Null until ChangePasswordForm_Load creates it and places it in elementHostNewPassword.
        /// </summary>
        private PasswordEyeControl _eyeControlNewPassword;
        private PasswordEyeControl _eyeControlConfirmPassword;
        private readonly ISecurityService _securityService;

#endregion


#region Constructor

        public ChangePasswordForm(IDevice device)
        {
            _device = device;

            InitializeComponent();
            _buttonOk = FormLayout.InitializeOkCancelDialog(this);

            _buttonOk.Enabled = false;
            _buttonOk.Click += ButtonOkOnClick;
            
            labelErrorMessage.Text = string.Empty;

            _securityService = SystemManager.GetService<ISecurityService>();
        }


        private void ButtonOkOnClick(object sender, EventArgs e)
        {
            // Disabled while the service call runs. The finally block turns it back on for every
            // exit path, including an exception.
            _buttonOk.Enabled = false;

            try
            {
                // Checks again at click time, so a rejected pair only updates the error panel and
                // leaves the dialog open.
                if (VerifyPassword())
                {
                    IResult result = _securityService.ChangePassword(_device, _eyeControlNewPassword.Password);

                    if (result.HasError)
                    {
                        panelErrorMessage.Visible = true;
                        labelErrorMessage.Text = result.ErrorObject.ToString();
                        // None keeps the form open so the user can read the service's error and
                        // try again.
                        DialogResult = DialogResult.None;
                        return;
                    }

                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            finally
            {
                _buttonOk.Enabled = true;
            }
        }

#endregion


#region Form Event Handling

        private void ChangePasswordForm_Load(object sender, EventArgs e)
        {
            _eyeControlNewPassword = new PasswordEyeControl();
            // Both controls share this handler, so a change in either field re-validates the whole
            // pair.
            _eyeControlNewPassword.PasswordChanged += OnPasswordChanged;
            elementHostNewPassword.Child = _eyeControlNewPassword;

            _eyeControlConfirmPassword = new PasswordEyeControl();
            _eyeControlConfirmPassword.PasswordChanged += OnPasswordChanged;
            elementHostConfirmPassword.Child = _eyeControlConfirmPassword;
        }


        private void OnPasswordChanged(object sender, EventArgs e)
        {
            _buttonOk.Enabled = VerifyPassword();
        }


        private bool VerifyPassword()
        {
            string username = _securityService.GetCurrentUsername(_device);

            string message;
            // The rule check comes first, so when a new password also breaks a rule, that message
            // is shown instead of the mismatch.
            if (!_securityService.IsValidPassword(_eyeControlNewPassword.Password, username, out message))
            {
                labelErrorMessage.Text = message;
                panelErrorMessage.Visible = true;
                return false;
            }
            
            // Exact, case-sensitive comparison: "Secret1" and "secret1" count as different and
            // show PasswordsDiffers.
            if (!string.Equals(_eyeControlNewPassword.Password, _eyeControlConfirmPassword.Password))
            {
                labelErrorMessage.Text = Resources.PasswordsDiffers;
                panelErrorMessage.Visible = true;
                return false;
            }

            panelErrorMessage.Visible = false;
            return true;
        }

#endregion
    }
}
