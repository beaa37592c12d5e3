/*
 * Lists the codes of one named parameter group with their current values and rereads them once a
 * second. Initialize finds the group, resolves each code to a parameter and adds one list row per
 * resolved parameter. Each timer tick calls RefreshValues, which reads every parameter and writes
 * the result into the row at the same index. Nothing is shown until Initialize runs, and the
 * parameters list and the list rows must stay in step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Lxd.Code;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Gui.DiagnosisControl;
using Lanrovel.Model.Device;

namespace Lanrovel.AddIn.Device8400
{
    /// <summary>
    /// Shows the diagnosis values of a device: the codes of a parameter group of the device's
    /// description (or of a module plugged into it), each with its name and value, read from the
    /// device once a second while the control is shown.
    /// </summary>
    public class DiagnosisParameterControl : UserControl, IDiagnosisMonitorControl
    {
        private readonly ListView values = new ListView { View = View.Details, Dock = DockStyle.Fill, FullRowSelect = true };
        /// <summary>
        /// A Windows Forms timer, so each tick and the reads it starts run on the UI thread.
        /// </summary>
        private readonly Timer refresh = new Timer { Interval = 1000 };
        private readonly List<IParameter> parameters = new List<IParameter>();
        private readonly string groupName;

        protected DiagnosisParameterControl(string groupName)
        {
            this.groupName = groupName;
            this.values.Columns.Add(Strings.ColumnParameter, 240);
            this.values.Columns.Add(Strings.ColumnValue, 160);
            this.Controls.Add(this.values);
            this.refresh.Tick += (sender, e) => this.RefreshValues();
        }

        public void Initialize(IDevice device)
        {
            var descriptions = SystemManager.GetService<ILxdDescriptionManager>();
            var parameterManager = SystemManager.GetService<IParameterManager>();
            // The device's own description is searched first, then each module's in the order the
            // module manager returns them. The first one holding the group wins, and null
            // descriptions or group lists are passed over.
            LXDParameterGroup group = new[] { descriptions.GetLxd(device) }
                .Concat(SystemManager.GetService<IDeviceModuleManager>().GetDeviceModules(device).Select(descriptions.GetLxd))
                .Select(description => description?.ParameterGroupList?.GetParameterGroup(this.groupName))
                .FirstOrDefault(found => found != null);
            foreach (LXDCodeRef code in group?.Codes ?? Enumerable.Empty<LXDCodeRef>())
            {
                IParameter parameter = parameterManager.GetParameter(device, new CodeId(code.Number, code.SubCode));
                // Codes the manager cannot resolve get no row, so each row's index stays equal to
                // its parameter's index.
                if (parameter != null)
                {
                    this.parameters.Add(parameter);
                    this.values.Items.Add(new ListViewItem(new[] { parameter.FullName, string.Empty }));
                }
            }

            // Reading once before the timer starts fills the values at once instead of after the
            // first second.
            this.RefreshValues();
            this.refresh.Start();
        }

        /// <summary>Reads the values from the device; a value that cannot be read shows the error.</summary>
        public void RefreshValues()
        {
            var parameterManager = SystemManager.GetService<IParameterManager>();
            for (int index = 0; index < this.parameters.Count; index++)
            {
                IParameterResult result = parameterManager.Read(this.parameters[index]);
                this.values.Items[index].SubItems[1].Text = result.HasError ? result.Error.ToString() : result.ParameterValue.ValueText;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.refresh.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
