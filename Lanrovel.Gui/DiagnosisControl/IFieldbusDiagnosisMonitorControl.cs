namespace Lanrovel.Gui.DiagnosisControl
{
    /// <summary>A diagnosis control of one fieldbus of a device.</summary>
    public interface IFieldbusDiagnosisMonitorControl : IDiagnosisMonitorControl
    {
        /// <summary>Sets the title of the fieldbus and the number of its interface on the device (0: the first).</summary>
        void Init(string title, int instance);
    }
}
