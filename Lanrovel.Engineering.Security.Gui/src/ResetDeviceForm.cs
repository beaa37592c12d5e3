/*
 * Asks for confirmation before resetting a device to its delivery status. Initialize supplies the
 * device, Load starts parameter monitoring for it, and OK calls the security service's reset. If
 * the service reports an error, the form stays open and shows it.
 */
using System;
using System.Windows.Forms;

using Lanrovel.Engineering.Gui.Common;
using Lanrovel.Engineering.Security.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Security.Gui
{
    public partial class ResetDeviceForm: Form
    {

#region Fields

        private IDevice _device;
        private readonly Button _buttonOk;
        private readonly ISecurityService _securityService;

#endregion


#region Constructor

        public ResetDeviceForm()
        {
            InitializeComponent();
            _buttonOk = FormLayout.InitializeOkCancelDialog(this);

            _buttonOk.Click += ButtonOkOnClick;

            labelErrorMessage.Text = string.Empty;
            _securityService = SystemManager.GetService<ISecurityService>();
        }

        /// <summary>
        /// Must be called before the form is shown, because Load and the OK handler both use
        /// _device, which the constructor leaves null.
        /// </summary>
        public void Initialize(IDevice device)
        {
            _device = device;
        }
#endregion


#region Form Event Handling

        private void ResetDeviceForm_Load(object sender, EventArgs e)
        {
            parameterMonitorComponent.Initialize(_device);
            parameterMonitorComponent.Start();
        }


        private void ButtonOkOnClick(object sender, EventArgs e)
        {
            _buttonOk.Enabled = false;

            try
            {
                IResult result = _securityService.ResetDeviceToDeliveryStatus(_device);

                if (result.HasError)
                {
                    panelErrorMessage.Visible = true;
                    labelErrorMessage.Text = result.ErrorObject.ToString();
                    // None keeps the dialog open, and the finally block re-enables OK so the reset
                    // can be tried again.
                    DialogResult = DialogResult.None;
                    return;
                }

                DialogResult = DialogResult.OK;
                Close();
            }
            finally
            {
                _buttonOk.Enabled = true;
            }
        }

#endregion
    }
}
