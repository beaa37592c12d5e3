/*
 * Chooses the I/O diagnosis tab for an 8400 device from the encoded type in the device's
 * description. The family checks run in a fixed order (BL, HL or TL, SL, Motec, Protec), and the
 * first match decides. For Motec the tab depends on the device's module, found either through the
 * Motec OEM helper or as the first module that has a description. A type matching none of the
 * checks gets no control, and the description and module services are pulled in lazily through
 * [Dependency] properties that call SystemManager.InjectServices while still unset.
 */
using Lanrovel.AddIn.Device8400.IOTabControls;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Device8400.Strategies;
using Lanrovel.Gui.DiagnosisControl;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;

namespace Lanrovel.AddIn.Device8400
{
    public class Device8400IOControlMaker : IControlMaker
    {
        #region Public Methods and Operators
        public IDiagnosisMonitorControl GetControl(object context)
        {
            // This value is null when the context isn't an IDevice or has no description. It is
            // still passed unchanged to each family check below.
            var encodedType = this.GetEncodedType(context);

            if (EncodedTypeEquator8400.Is8400BL(encodedType))
            {
                return new Device8400BaselineIOTabControl();
            }

            if (EncodedTypeEquator8400.Is8400HL(encodedType) || EncodedTypeEquator8400.Is8400TL(encodedType))
            {
                return new Device8400HighlineToplineIOTabControl();
            }

            if (EncodedTypeEquator8400.Is8400SL(encodedType))
            {
                return new Device8400StatelineIOTabControl();
            }

            // The Motec module's encoded type is mapped to a MotecDeviceModule value, and the
            // switch returns one tab per value. The non-safety Ethernet-based buses share one tab,
            // and their safety variants share another.
            if (EncodedTypeEquator8400.Is8400Motec(encodedType))
            {
                var encodedModuleType = GetDeviceModuleEncodedType(context);
                var itfModuleType = EncodedTypeEquator8400.GetDeviceModuleForMotec(encodedModuleType);

                switch (itfModuleType)
                {
                    case MotecDeviceModule.EasyTerminal:
                        return new Device8400MotecEasyTerminalIOTabControl();
                    case MotecDeviceModule.StandardTerminal:
                        return new Device8400MotecStandardTerminalIOTabControl();
                    case MotecDeviceModule.ExtensionTerminal:
                        return new Device8400MotecExtensionTerminalIOTabControl();
                    case MotecDeviceModule.Asi:
                        return new Device8400AsiIOTabControl();
                    case MotecDeviceModule.AsiSafety:
                        return new Device8400AsiSafetyIOTabControl();
                    case MotecDeviceModule.Can:
                        return new Device8400CanIOTabControl();
                    case MotecDeviceModule.CanSafety:
                        return new Device8400CanSafetyIOTabControl();
                    case MotecDeviceModule.EtherCat:
                    case MotecDeviceModule.EtherNet:
                    case MotecDeviceModule.Profibus:
                    case MotecDeviceModule.Profinet:
                    case MotecDeviceModule.PowerLink:
                    case MotecDeviceModule.MotecTcpIp:
                        return new Device8400EthercatProfinetProfibusIOTabControl();
                    case MotecDeviceModule.EtherCatSafety:
                    case MotecDeviceModule.EtherNetSafety:
                    case MotecDeviceModule.ProfibusSafety:
                    case MotecDeviceModule.ProfinetSafety:
                    case MotecDeviceModule.PowerLinkSafety:
                    case MotecDeviceModule.MotecTcpIpSafety:
                        return new Device8400EthercatProfinetProfibusSafetyIOTabControl();
                    // Any other enum value falls back to the easy terminal tab. Every path of this
                    // switch therefore returns a control.
                    default:
                        // Show Easy terminal by default.
                        return new Device8400MotecEasyTerminalIOTabControl();
                }
            }

            // Tested after the Motec branch, so a type that passes both checks gets the Motec tab.
            if (EncodedTypeEquator8400.Is8400Protec(encodedType))
            {
                return new Device8400ProtecTerminalIOTabControl();
            }

            return null;
        }

        /// <summary>
        /// Caption that Diagnosis8400DialogMaker gives to the dialog wrapping this tab.
        /// </summary>
        public string Title { get { return Strings.IODiagnosisTitle; } }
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
        /// Returns null both for a non-device context and for a device without a description.
        /// GetControl does not tell these two cases apart.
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

        /// <summary>
        /// Prefers the Motec OEM module type. Otherwise it returns the encoded type of the first
        /// module, in GetDeviceModules order, that has a description, or null when none does. No
        /// slot-type filter applies here, unlike the fieldbus maker's slot scan.
        /// </summary>
        private string GetDeviceModuleEncodedType(object context)
        {
            var device = context as IDevice;
            if (device == null)
            {
                return null;
            }

            if (EncodedTypeEquator8400.Is8400MotecOem(device))
            {
                var itfModuleEncodedType = EncodedTypeEquator8400.GetDeviceModuleEncodedTypeForMotecOem(device);
                if (itfModuleEncodedType != null)
                {
                    return itfModuleEncodedType;
                }
            }

            foreach (var deviceModule in this.DeviceModuleManager.GetDeviceModules(device))
            {
                var enumerationDeviceDescription = this.DescriptionManager.GetDescription(deviceModule);
                if (enumerationDeviceDescription != null)
                {
                    return enumerationDeviceDescription.Identity.EncodedType;
                }
            }

            return null;
        }
        #endregion
    }
}
