/*
 * Builds the fieldbus diagnosis view for an 8400 device. GetControl reads the encoded type from
 * the device's description, checks which device family it belongs to, and fills a
 * DiagnosisExtensionContainerControl with one monitor control per supported bus. The family
 * decides whether a built-in CAN control comes first. Further controls come from the encoded types
 * of the device's modules, looked up in a static table that maps each known module type to a
 * control class and a title. Module types come either from the Motec OEM helper or from slots of
 * type MCI8400, and each control is created by reflection and initialised with its title; the
 * description and module services are injected lazily through the two [Dependency] properties.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrovel.AddIn.Device8400.FieldBus;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Device8400.Strategies;
using Lanrovel.Gui.DiagnosisControl;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;

namespace Lanrovel.AddIn.Device8400
{
    /// <summary>
    /// Implements IControlMaker for the fieldbus option. The constructor rebuilds the shared module
    /// table, so the table is filled before the first GetControl call on any instance.
    /// </summary>
    public class Device8400FieldBusControlMaker : IControlMaker
    {
        #region Fields

        /// <summary>
        /// Backing field for DeviceModuleManager. It stays null until the container or the lazy
        /// injection in the getter sets it.
        /// </summary>
        private IDeviceModuleManager deviceModuleManager;

        /// <summary>
        /// Backing field for DescriptionManager, filled the same way as deviceModuleManager.
        /// </summary>
        private IDescriptionManager descriptionManager;

        /// <summary>
        /// Maps a module encoded type to the control class and title to show for it. Because the
        /// table is static, every instance shares one table. Keys match exactly and
        /// case-sensitively, dots included, so "E84DGFCA.N." and "E84DGFCA.J." are separate
        /// entries.
        /// </summary>
        private static Dictionary<string, DiagnosisValueType> moduleEncodedTypeMapper;

        /// <summary>
        /// Set once in the constructor and used only by CreateControl to log creation failures.
        /// </summary>
        private readonly ITracing tracing;

        #endregion

        #region Properties
        /// <summary>
        /// The attribute marks the property for Unity property injection. The getter also covers
        /// instances built with plain new, as Diagnosis8400DialogMaker does, by calling
        /// SystemManager.InjectServices on a read while the field is null.
        /// </summary>
        [Dependency]
        public IDeviceModuleManager DeviceModuleManager
        {
            get
            {
                // Injection is only attempted while the field is null. If it leaves the field
                // unset, null is returned and the next read tries again.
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
        /// <summary>
        /// Same lazy pattern as DeviceModuleManager. It is used both for the device's own
        /// description and for each module's description.
        /// </summary>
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
        #endregion


        #region Constructor
        /// <summary>
        /// Tracing is obtained before the table is built. InitializeControlMaker replaces the
        /// static table on every construction, always with the same entries.
        /// </summary>
        public Device8400FieldBusControlMaker()
        {
            this.tracing = SystemManager.GetTracing(this);
            InitializeControlMaker();
        }
        #endregion


        #region Methods

        /// <summary>
        /// The get control.
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        /// <returns>
        /// The <see cref="IDiagnosisMonitorControl"/>.
        /// </returns>
        public IDiagnosisMonitorControl GetControl(object context)
        {
            // A context that isn't an IDevice yields no control, and Diagnosis8400DialogMaker then
            // returns no dialog.
            var device = context as IDevice;
            if (device == null)
            {
                return null;
            }

            // A null or empty encoded type (for example, when no description is found) returns
            // null rather than an empty container.
            var encodedType = this.GetEncodedType(device);
            DiagnosisExtensionContainerControl diagnosisExtensionContainerControl = null;
            if (!string.IsNullOrEmpty(encodedType))
            {
                diagnosisExtensionContainerControl = new DiagnosisExtensionContainerControl();
                // The container is still created when no family branch matches; in that case it is
                // initialised with an empty collection.
                var controls = this.GetSupportedControlCollection(encodedType, device);
                diagnosisExtensionContainerControl.InitializeContainer(controls);
            }

            return diagnosisExtensionContainerControl;
        }

        /// <summary>
        /// Used by Diagnosis8400DialogMaker as the caption of the dialog that wraps this maker's
        /// control.
        /// </summary>
        public string Title
        {
            get
            {
                return Strings.FieldbusDiagnosisTitle;
            }
        }

        /// <summary>
        /// Fills the module table with MCI slot modules, option modules in their .N. and .J.
        /// variants, MCI fieldbus modules used as devices, and the Modbus TCP/IP option. Several
        /// keys map to the same control class, some with a different title, so the title is what
        /// distinguishes them in the container.
        /// </summary>
        private static void InitializeControlMaker()
        {
            moduleEncodedTypeMapper = new Dictionary<string, DiagnosisValueType>()
            {
                // Slot MCI Modules
                {
                    "E84AFCET", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400EtherCatFieldbusControl),
                        DiagnosisTitle = "MCI - EtherCAT"
                    }
                },
                {
                    "E84AFYET", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400EtherCatFieldbusControl),
                        DiagnosisTitle = "MCI - EtherCAT"
                    }
                },
                {
                    "E84AFYEO", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400EthernetIPFieldbusControl),
                        DiagnosisTitle = "MCI – EtherNet/IP"
                    }
                },
                {
                    "E84AFYIB", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400InterbusFieldbusControl),
                        DiagnosisTitle = "MCI – Interbus"
                    }
                },
                {
                    "E84AFCPM", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400ProfibusFieldbusControl),
                        DiagnosisTitle = "MCI - PROFIBUS"
                    }
                },
                {
                    "E84AFYPM", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400ProfibusFieldbusControl),
                        DiagnosisTitle = "MCI - PROFIBUS"
                    }
                },
                {
                    "E84AFYER", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400ProfinetFieldbusControl),
                        DiagnosisTitle = "MCI - PROFINET"
                    }
                },
                {
                    "E84AFYEC", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400PowerLinkFieldbusControl),
                        DiagnosisTitle = "MCI – POWERLINK"
                    }
                },
                
                // ASi Module Type
                {
                    "E84DGFCA.N.", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400AsiFieldbusControl),
                        DiagnosisTitle = "ASi Option"
                    }
                },

                // ASi Module Type Variant 2
                {
                    "E84DGFCA.J.", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400AsiFieldbusControl),
                        DiagnosisTitle = "ASi Option"
                    }
                },

                // CAN Module Type
                {
                    "E84DGFCC.N.", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400CanFieldbusControl),
                        DiagnosisTitle = "CANopen Option"
                    }
                },

                //CAN Module Type Variant 2
                {
                    "E84DGFCC.J.", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400CanFieldbusControl),
                        DiagnosisTitle = "CANopen Option"
                    }
                },

                // EtherCAT Module Type
                {
                    "E84DGFCT.N.", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400EtherCatFieldbusControl),
                        DiagnosisTitle = "EtherCAT Option"
                    }
                },

                //EtherCAT Module Type Variant 2
                {
                    "E84DGFCT.J.", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400EtherCatFieldbusControl),
                        DiagnosisTitle = "EtherCAT Option"
                    }
                },

                // EtherNet/IP Module Type
                {
                    "E84DGFCG.N.", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400EthernetIPFieldbusControl),
                        DiagnosisTitle = "EtherNet I/P Option"
                    }
                },

                // EtherNet/IP Module Type Variant 2
                {
                    "E84DGFCG.J.", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400EthernetIPFieldbusControl),
                        DiagnosisTitle = "EtherNet I/P Option"
                    }
                },

                // PROFIBUS Module Type
                {
                    "E84DGFCP.N.", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400ProfibusFieldbusControl),
                        DiagnosisTitle = "PROFIBUS Option"
                    }
                },

                // PROFIBUS Module Type Variant 2
                {
                    "E84DGFCP.J.", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400ProfibusFieldbusControl),
                        DiagnosisTitle = "PROFIBUS Option"
                    }
                },

                // PROFINET Module Type
                {
                    "E84DGFCR.N.", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400ProfinetFieldbusControl),
                        DiagnosisTitle = "PROFINET Option"
                    }
                },

                // PROFINET Module Type Variant 2
                {
                    "E84DGFCR.J.", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400ProfinetFieldbusControl),
                        DiagnosisTitle = "PROFINET Option"
                    }
                },

                // POWERLINK Module Type
                {
                    "E84DGFCE.N.", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400PowerLinkFieldbusControl),
                        DiagnosisTitle = "POWERLINK Option"
                    }
                },

                // POWERLINK Module Type Variant 2
                {
                    "E84DGFCE.J.", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400PowerLinkFieldbusControl),
                        DiagnosisTitle = "POWERLINK Option"
                    }
                },

                // MCI-Fieldbus modules as devices
                {
                     "E84DFYCEO", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400EthernetIPFieldbusControl),
                        DiagnosisTitle = "EtherNet I/P"
                    }
                },

                {
                     "E84DFYEO", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400EthernetIPFieldbusControl),
                        DiagnosisTitle = "EtherNet I/P"
                    }
                },

                {
                     "E84DFYPM", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400ProfibusFieldbusControl),
                        DiagnosisTitle = "PROFIBUS"
                    }
                },

                {
                     "E84DFYER", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400ProfinetFieldbusControl),
                        DiagnosisTitle = "PROFINET"
                    }
                },

                // Modbus TCP/IP Module Type
                {
                    "E84DGFCF.N.", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400ModbusTcpIpFieldbusControl),
                        DiagnosisTitle = string.Empty
                    }
                },

                // Modbus TCP/IP Module Type Variant 2
                {
                    "E84DGFCF.J.", new DiagnosisValueType()
                    {
                        DiagnosisControlType = typeof(Device8400ModbusTcpIpFieldbusControl),
                        DiagnosisTitle = string.Empty
                    }
                }
            };
        }

        /// <summary>
        /// Picks the controls from the family of the device's own encoded type. The branches are
        /// tested in order and the first match wins; module controls are appended after any
        /// built-in CAN control.
        /// </summary>
        private ReadOnlyCollection<IDiagnosisMonitorControl> GetSupportedControlCollection(string encodedType, IDevice device)
        {
            var supportedDiagnosisControls = new List<IDiagnosisMonitorControl>();

            // Example: a BL device with one MCI8400 slot holding an "E84AFYER" module yields two
            // controls. The CAN control comes first, followed by a PROFINET control titled "MCI -
            // PROFINET".
            if (EncodedTypeEquator8400.Is8400BL(encodedType) ||
                EncodedTypeEquator8400.Is8400SL(encodedType) ||
                EncodedTypeEquator8400.Is8400HL(encodedType) ||
                EncodedTypeEquator8400.Is8400TL(encodedType))
            {
                // CreateControl returns null on failure. A failed CAN control is therefore left
                // out, and the module controls are still added after it.
                var control = this.CreateControl(typeof(Device8400CanFieldbusControl), "CAN");
                if (control != null)
                {
                    supportedDiagnosisControls.Add(control);
                }

                supportedDiagnosisControls.AddRange(this.CreateControlCollection(device));
            }
            else if (EncodedTypeEquator8400.Is8400Motec(encodedType))
            {
                // Motec devices get no built-in CAN control. Their list comes only from modules;
                // for a Motec OEM device this can be the single module type supplied by
                // GetModulesEncodedType.
                supportedDiagnosisControls.AddRange(this.CreateControlCollection(device));
            }
            else if (EncodedTypeEquator8400.Is8400ProtecEms(encodedType) || EncodedTypeEquator8400.Is8400ProtecSL(encodedType) || EncodedTypeEquator8400.Is8400ProtecHL(encodedType))
            {
                // Same as the first branch, but the built-in CAN control is titled "CANopen"
                // instead of "CAN".
                var control = this.CreateControl(typeof(Device8400CanFieldbusControl), "CANopen");
                if (control != null)
                {
                    supportedDiagnosisControls.Add(control);
                }

                supportedDiagnosisControls.AddRange(this.CreateControlCollection(device));
            }

            // A device outside all three branches gets an empty read-only collection, not null.
            return new ReadOnlyCollection<IDiagnosisMonitorControl>(supportedDiagnosisControls);
        }

        /// <summary>
        /// Turns module encoded types into controls in the order GetModulesEncodedType returns
        /// them. Null or unknown types are skipped, and two modules of the same type give two
        /// separate controls.
        /// </summary>
        private List<IDiagnosisMonitorControl> CreateControlCollection(IDevice device)
        {
            var list = new List<IDiagnosisMonitorControl>();
            var encodedTypeCollection = this.GetModulesEncodedType(device);
            for (int index = 0, count = encodedTypeCollection.Count; index < count; index++)
            {
                var key = encodedTypeCollection[index];
                // The null check comes first because a module without an encoded type can reach
                // this list. ContainsKey guards the indexer against types missing from the table.
                if (key != null && moduleEncodedTypeMapper.ContainsKey(key))
                {
                    var value = moduleEncodedTypeMapper[key];
                    var control = this.CreateControl(value.DiagnosisControlType, value.DiagnosisTitle);
                    if (control != null)
                    {
                        list.Add(control);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Creates the control through the class's public parameterless constructor, then calls
        /// Init with the title and 0. Every exception, whether from the constructor or from Init,
        /// is traced and turns into a null result.
        /// </summary>
        private IDiagnosisMonitorControl CreateControl(System.Type controlType, string title)
        {
            // If the new object doesn't implement IFieldbusDiagnosisMonitorControl, the Init call
            // on the null cast throws. That exception is caught below like any other, so the
            // method returns null.
            try
            {
                // Create diagnosis monitor control
                var control = System.Activator.CreateInstance(controlType) as IDiagnosisMonitorControl;
                (control as IFieldbusDiagnosisMonitorControl).Init(title, 0);

                return control;
            }
            catch (System.Exception e)
            {
                // Logs and falls through to return null, so callers only need a null check.
                this.tracing.Exception("Error during control creation.", e);
            }

            return null;
        }

        /// <summary>
        /// Returns null when the description manager has no description for the device. GetControl
        /// treats that case like an empty type and shows nothing.
        /// </summary>
        private string GetEncodedType(IDevice device)
        {
            var enumerationDeviceDescription = this.DescriptionManager.GetDescription(device);
            if (enumerationDeviceDescription == null)
            {
                return null;
            }

            return enumerationDeviceDescription.Identity.EncodedType;
        }

        /// <summary>
        /// A Motec OEM device takes its single module type from EncodedTypeEquator8400. If that
        /// comes back null, the method falls back to the slot scan below.
        /// </summary>
        private ReadOnlyCollection<string> GetModulesEncodedType(IDevice device)
        {
            if (EncodedTypeEquator8400.Is8400MotecOem(device))
            {
                var itfModuleEncodedType = EncodedTypeEquator8400.GetDeviceModuleEncodedTypeForMotecOem(device);
                if (itfModuleEncodedType != null)
                {
                    return new ReadOnlyCollection<string>(new[] { itfModuleEncodedType });
                }
            }

            // Only slots whose Type equals "MCI8400" exactly (ordinal, case-sensitive) and that
            // hold a module are used. Each module's description supplies its encoded type, kept in
            // slot order.
            return
                new ReadOnlyCollection<string>(
                    this.DeviceModuleManager.GetSlots(device)
                        .ToList()
                        .Select(slot => new { slot, deviceModule = this.DeviceModuleManager.GetDeviceModule(slot) })
                        .Where(a => a.deviceModule != null && a.slot.Type.Equals("MCI8400", System.StringComparison.Ordinal))
                        .Select(a => this.DescriptionManager.GetDescription(a.deviceModule).Identity.EncodedType)
                        .ToList());
        }

        #endregion
    }
}
