namespace Lanrovel.AddIn.Device8400.IOTabControls
{
    /// <summary>The terminal view "AsiSafety": parameter group "IODiagnosis".</summary>
    public class Device8400AsiSafetyIOTabControl : DiagnosisParameterControl
    {
        public Device8400AsiSafetyIOTabControl()
            : base("IODiagnosis")
        {
        }
    }
}
