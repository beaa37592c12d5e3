using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Lanrovel.AddIn.Device8400.FunctionExtensions;
using Lanrovel.Engineering;
using Lanrovel.Engineering.AddInManagement.Contracts.Model;
using Lanrovel.Engineering.AddInManagement.Contracts.Services;
using Lanrovel.Engineering.Device8400.Strategies;
using Lanrovel.Gui.DiagnosisControl;
using Lanrovel.Model.Device;

namespace Lanrovel.AddIn.Device8400
{
    /// <summary>
    /// The add-in of the 8400 drives: registers the factory of its function extensions (logbook,
    /// export and import of all data, device application upload) for 8400 drives. Its pages are the
    /// diagnosis controls (fieldbus, terminals, safety) that its makers have for the drive, each
    /// titled as the maker titles its diagnosis window (<see cref="Diagnosis8400DialogMaker"/>).
    /// </summary>
    public class Device8400AddIn : IAddIn
    {
        private static readonly Func<IControlMaker>[] Makers =
        {
            () => new Device8400FieldBusControlMaker(), () => new Device8400IOControlMaker(), () => new Device8400SafetyControlMaker(),
        };

        /// <summary>The page of each maker, made on first request and then reused.</summary>
        private readonly IAddInControlDescription[] pages = new IAddInControlDescription[Makers.Length];

        public void StartUpAddIn()
        {
            SystemManager.FunctionStrategyManager.RegisterFunctionStrategyFactory(new FunctionStrategyFactory(IsMatchingDeviceType));
        }

        public void ShutDownAddIn()
        {
        }

        /// <summary>The pages of the makers that have a control for the 8400 drive; null for another context or none.</summary>
        public ReadOnlyCollection<IAddInControlDescription> GetControlDescriptions(object context)
        {
            if (!IsMatchingDeviceType(context))
            {
                return null;
            }

            var offered = new List<IAddInControlDescription>();
            for (int page = 0; page < Makers.Length; page++)
            {
                IControlMaker maker = Makers[page]();
                if (maker.GetControl(context) is Control control)
                {
                    control.Dispose();
                    this.pages[page] = this.pages[page] ?? SystemManager.GetService<IAddInManager>().CreateAddInControlDescription(this, "Lanrovel.8400.Diagnosis" + page, maker.Title, 30000 + page, null);
                    offered.Add(this.pages[page]);
                }
            }

            return offered.Count > 0 ? new ReadOnlyCollection<IAddInControlDescription>(offered) : null;
        }

        public void ReleaseAddInControl(IAddInControl addInControl)
        {
            addInControl?.AddInControl.Dispose();
        }

        /// <summary>The maker's diagnosis control of the page, bound to the drive.</summary>
        public IAddInControl GetControl(IAddInControlDescription controlDescription, object context)
        {
            int page = Array.IndexOf(this.pages, controlDescription);
            IDiagnosisMonitorControl control = controlDescription == null || page < 0 ? null : Makers[page]().GetControl(context);
            if (control == null)
            {
                return null;
            }

            control.Initialize(context as IDevice);
            return new DiagnosisPage(controlDescription, (Control)control);
        }

        private static bool IsMatchingDeviceType(object context)
        {
            return EncodedTypeEquator8400.Is8400(context as IDevice);
        }

        /// <summary>A diagnosis control as a page.</summary>
        private sealed class DiagnosisPage : IAddInControl
        {
            public DiagnosisPage(IAddInControlDescription addInControlDescription, Control addInControl)
            {
                this.AddInControlDescription = addInControlDescription;
                this.AddInControl = addInControl;
            }

            public Control AddInControl { get; }

            public IAddInControlDescription AddInControlDescription { get; }

            public void OnShowAddInControl()
            {
            }

            public void OnHideAddInControl()
            {
            }
        }
    }
}
