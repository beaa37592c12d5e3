using Lanrovel.Gui.DiagnosisControl;

namespace Lanrovel.AddIn.Device8400.FieldBus
{
    /// <summary>The diagnosis values of a fieldbus, from the parameter group named after the bus; titled with the bus's name.</summary>
    public class FieldbusDiagnosisControl : DiagnosisParameterControl, IFieldbusDiagnosisMonitorControl
    {
        protected FieldbusDiagnosisControl(string groupName)
            : base(groupName)
        {
        }

        /// <summary>Sets the title; each interface of a bus shows the same group.</summary>
        public void Init(string title, int instance)
        {
            this.Text = title;
        }
    }
}
