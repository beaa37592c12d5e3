/*
 * Confirms switching a device's security mode to Disabled. On load it starts parameter monitoring
 * for the device and shows, as the default security, the text of allowed value 2 of a fixed
 * parameter. OK asks the security service to set the mode to Disabled. If that fails, the form
 * stays open and shows the error. Monitoring stops when the form closes.
 */
using System;
using System.Windows.Forms;

using Lanrovel.Engineering.Gui.Common;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.Security.Contracts.Services;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;


namespace Lanrovel.Engineering.Security.Gui
{
    public partial class ChangeSecurityStatusForm: Form
    {

#region Fields

        private readonly IDevice _device;
        private IParameterManager _parameterManager;
        private readonly Button _buttonOk;
        private readonly ISecurityService _securityService;

        #endregion


#region Constructor

        public ChangeSecurityStatusForm(IDevice device)
        {
            _device = device;

            InitializeComponent();
            _buttonOk = FormLayout.InitializeOkCancelDialog(this);

            _buttonOk.Click += ButtonOkOnClick;

            _securityService = SystemManager.GetService<ISecurityService>();
        }


#region Properties

        [Dependency]
        public IParameterManager ParameterManager
        {
            get
            {
                // Lazy lookup: the first read while the field is null asks SystemManager to inject
                // services into this form. The getter then returns whatever the field holds, which
                // may still be null.
                if (_parameterManager == null)
                {
                    SystemManager.InjectServices(this);
                }

                return _parameterManager;
            }
            
            set
            {
                _parameterManager = value;
            }
        }

#endregion

#endregion


#region Form Event Handling

        private void ChangeSecurityStatusForm_Load(object sender, EventArgs e)
        {
            parameterMonitorComponent.Initialize(_device);
            parameterMonitorComponent.Start();

            // ParameterHelper returns an empty string when the parameter is missing or has no
            // allowed value equal to 2, so the label is then blank.
            labelDefaultSecurity.Text = ParameterHelper.GetAllowedValueText(_device, new Parameter.Contracts.Model.IndexId(22789, 10), 2);
        }


        private void ChangeSecurityStatusForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            parameterMonitorComponent.Stop();
        }


        private void ButtonOkOnClick(object sender, EventArgs e)
        {
            _buttonOk.Enabled = false;

            try
            {
                // The target mode is fixed to Disabled, whatever the form displays.
                IResult result = _securityService.ChangeSecurityMode(_device, SecurityStatus.Disabled);

                if (result.HasError)
                {
                    panelErrorMessage.Visible = true;
                    labelErrorMessage.Text = result.ErrorObject.ToString();
                    DialogResult = DialogResult.None;
                    return;
                }

                DialogResult = DialogResult.OK;
                Close();
            }
            finally
            {
                // Runs on every exit, so after an error the user can press OK again.
                _buttonOk.Enabled = true;
            }
        }

#endregion
    }
}
