using Lanrovel.Model.Device;

namespace Lanrovel.Gui.DiagnosisControl
{
    /// <summary>A control (a WinForms control) that shows diagnosis values of a device.</summary>
    public interface IDiagnosisMonitorControl
    {
        /// <summary>Binds the control to the device whose values it shows.</summary>
        void Initialize(IDevice device);
    }
}
