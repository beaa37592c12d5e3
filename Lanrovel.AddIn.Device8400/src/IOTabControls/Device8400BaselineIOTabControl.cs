namespace Lanrovel.AddIn.Device8400.IOTabControls
{
    /// <summary>The terminal view "Baseline": parameter group "IODiagnosis".</summary>
    public class Device8400BaselineIOTabControl : DiagnosisParameterControl
    {
        public Device8400BaselineIOTabControl()
            : base("IODiagnosis")
        {
        }
    }
}
