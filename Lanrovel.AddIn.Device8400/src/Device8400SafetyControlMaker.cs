/*
 * Offers the safety diagnosis control only for devices whose description's encoded type passes
 * Is8400Protec; any other result from GetControl is null, and the dialog maker then shows no
 * dialog. The encoded type is read through a lazily injected DescriptionManager, filled by
 * SystemManager.InjectServices on first read while unset.
 */
using Lanrovel.AddIn.Device8400.SafetyDiagnosis;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Device8400.Strategies;
using Lanrovel.Gui.DiagnosisControl;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;



namespace Lanrovel.AddIn.Device8400
{
    public class Device8400SafetyControlMaker : IControlMaker
    {
        #region Public Methods and Operators
        /// <summary>
        /// A new MainControl is created on every call; nothing is cached between calls.
        /// </summary>
        public IDiagnosisMonitorControl GetControl(object context)
        {
            if (EncodedTypeEquator8400.Is8400Protec(GetEncodedType(context)))
            {
                return new SafetyDiagnosis.MainControl();
            }
            return null;
        }

        public string Title { get { return Strings.SafetyDiagnosis; } }
        #endregion

        #region Properties

        private IDescriptionManager descriptionManager;
        [Dependency]
        public IDescriptionManager DescriptionManager
        {
            get
            {
                if (this.descriptionManager == null)
                {
                    SystemManager.InjectServices(this);
                }

                return this.descriptionManager;
            }

            set
            {
                this.descriptionManager = value;
            }
        }
        private IDeviceModuleManager deviceModuleManager;
        [Dependency]
        public IDeviceModuleManager DeviceModuleManager
        {
            get
            {
                if (this.deviceModuleManager == null)
                {
                    SystemManager.InjectServices(this);
                }

                return this.deviceModuleManager;
            }

            set
            {
                this.deviceModuleManager = value;
            }
        }
        #endregion
        #region Methods

        /// <summary>
        /// Returns null for a non-device context or a missing description. That null goes straight
        /// into Is8400Protec.
        /// </summary>
        private string GetEncodedType(object context)
        {
            var device = context as IDevice;
            if (device == null)
            {
                return null;
            }

            var enumerationDeviceDescription = this.DescriptionManager.GetDescription(device);
            if (enumerationDeviceDescription == null)
            {
                return null;
            }

            return enumerationDeviceDescription.Identity.EncodedType;
        }
        #endregion
    }
}
