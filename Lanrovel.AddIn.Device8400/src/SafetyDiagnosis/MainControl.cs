namespace Lanrovel.AddIn.Device8400.SafetyDiagnosis
{
    /// <summary>The state of the safety module: parameter group "SafetyDiagnosis".</summary>
    public class MainControl : DiagnosisParameterControl
    {
        public MainControl()
            : base("SafetyDiagnosis")
        {
        }
    }
}
