/*
 * Supplies the 8400 factory-settings extension, which reports online reset as supported and
 * offline reset as not supported. On first read it builds a reset-options control, choosing the
 * Motec variant or the standard one from the device held in Context. It re-raises that control's
 * option changes as its own ResetOptionChanged event. GetFactorySettingsTransfer pairs a device
 * with the control's current selection, so Context must hold the device and GetResetOptionControl
 * must have been read before that call, or the control field is still null.
 */
using Lanrovel.Engineering.FactorySettings.Contracts.FunctionExtensions;
using Lanrovel.Engineering.FactorySettings.Contracts.Model;
using SystemManager = Lanrovel.Engineering.SystemManager;
using Lanrovel.Model.Device;
using System;
using System.Windows.Forms;

namespace Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies.FactorySettings
{
    /// <summary>
    /// A function extension to reset the devices factory settings.
    /// </summary>
    internal class FactorySettingsFunctionExtension8400 : IFactorySettingsFunctionExtension
    {
        private readonly SystemManager.ITracing tracing;
        /// <summary>
        /// Created once, on the first read of GetResetOptionControl, and reused afterwards;
        /// GetFactorySettingsTransfer takes its selection from here.
        /// </summary>
        private IResetOptionsControl8400 resetOptionsControl;

        /// <summary>
        /// Initializes a new instance of the <see cref="FactorySettingsFunctionExtension8400"/> class.
        /// </summary>
        public FactorySettingsFunctionExtension8400()
        {
            this.tracing = SystemManager.GetTracing(this);
        }
        #region properties

        /// <inheritdoc />
        public object Context { get; set; }
        #endregion

        #region implementation of IFactorySettingsFunctionExtension

        /// <inheritdoc />
        /// <value>Returns <value>true</value> cause reset factory settings online is supported</value>
        public bool CanFactorySettings => true;

        /// <inheritdoc />
        /// <value>Returns <value>false</value> cause reset factory setting offline is not supported</value>
        public bool CanFactorySettingsOffline => false;

        /// <inheritdoc />
        public Control GetResetOptionControl
        {
            get
            {
                // The control is built only once, so later reads return the same control even if
                // Context has since been set to another device.
                if (resetOptionsControl == null)
                {
                    // Context is cast to IDevice, so holding any other type here throws
                    // InvalidCastException.
                    if (EncodedTypeEquator8400.Is8400Motec((IDevice)this.Context) || EncodedTypeEquator8400.Is8400MotecOem((IDevice)this.Context))
                    {
                        resetOptionsControl = new ResetOptionsControl8400Motec(this.Context);
                        // Both branches subscribe the same relay handler, so the event reaches
                        // subscribers whichever control type was built.
                        resetOptionsControl.ResetOptionChanged += this.ResetOptionsControl_ResetOptionChanged;
                    }
                    else
                    {
                        resetOptionsControl = new ResetOptionsControl8400(this.Context);
                        resetOptionsControl.ResetOptionChanged += this.ResetOptionsControl_ResetOptionChanged;
                    }
                }
                // The interface is handed to the host as a WinForms Control, so the concrete
                // control types must derive from Control for this cast to succeed.
                return (Control)resetOptionsControl;
            }
        }

        private void ResetOptionsControl_ResetOptionChanged(object sender, ResetOptionsEventArgs e)
        {
            // Re-raised with a null sender, so subscribers cannot tell which control raised it;
            // the event args pass through unchanged.
            this.ResetOptionChanged?.Invoke(null, e);
        }

        /// <inheritdoc />
        public IFactorySettingsTransfer GetFactorySettingsTransfer(IDevice device)
        {
            // Tracing is entered before the null check, so a null device is traced and then
            // rejected.
            this.tracing.EnterService(device);
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            // Selections are read at call time, so the transfer carries whatever options the
            // control shows at that moment.
            var transfer = new FactorySettingsTransfer8400()
            {
                Device = device,
                ResetOptionSelections = this.resetOptionsControl.GetResetOptionSelection()
            };


            this.tracing.LeaveService(transfer);
            return transfer;
        }

        /// <inheritdoc />
        public event EventHandler<ResetOptionsEventArgs> ResetOptionChanged;
        #endregion
    }
}
