namespace Lanrovel.Gui.DiagnosisControl
{
    /// <summary>Picks the diagnosis control for a context (a device) and names its window.</summary>
    public interface IControlMaker
    {
        /// <summary>The control for the context; null when there is none for it.</summary>
        IDiagnosisMonitorControl GetControl(object context);

        string Title { get; }
    }
}
