namespace Lanrovel.AddIn.Device8400.IOTabControls
{
    /// <summary>The terminal view "CanSafety": parameter group "IODiagnosis".</summary>
    public class Device8400CanSafetyIOTabControl : DiagnosisParameterControl
    {
        public Device8400CanSafetyIOTabControl()
            : base("IODiagnosis")
        {
        }
    }
}
