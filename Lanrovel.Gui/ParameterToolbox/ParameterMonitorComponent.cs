using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.Gui.ParameterToolbox
{
    /// <summary>
    /// Reads the parameters of its controls from one device while it runs: at the start and then
    /// every second, on the GUI thread, and shows them in the controls.
    /// </summary>
    public class ParameterMonitorComponent : Component
    {
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        private IDevice device;

        public ParameterMonitorComponent(IContainer container)
        {
            container.Add(this);
            this.timer.Tick += (sender, e) => this.Refresh();
        }

        /// <summary>The controls that show the monitored parameters.</summary>
        internal List<ParameterControl> Controls { get; } = new List<ParameterControl>();

        public void Initialize(IDevice device)
        {
            this.device = device;
        }

        public void Start()
        {
            this.Refresh();
            this.timer.Start();
        }

        public void Stop()
        {
            this.timer.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.timer.Dispose();
            }

            base.Dispose(disposing);
        }

        private void Refresh()
        {
            var parameterManager = SystemManager.GetService<IParameterManager>();
            foreach (ParameterControl control in this.Controls.ToList())
            {
                ParameterId id = control.Id;
                IParameter parameter = id == null || this.device == null ? null : parameterManager.GetParameter(this.device, id);
                control.ShowValue(parameter, parameter == null ? null : parameterManager.Read(parameter));
            }
        }
    }
}
