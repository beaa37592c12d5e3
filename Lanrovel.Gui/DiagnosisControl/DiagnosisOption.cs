namespace Lanrovel.Gui.DiagnosisControl
{
    /// <summary>The diagnosis windows a device add-in may offer.</summary>
    public enum DiagnosisOption
    {
        FieldBusDiagnosis,
        IODiagnosis,
        Safety,
    }
}
