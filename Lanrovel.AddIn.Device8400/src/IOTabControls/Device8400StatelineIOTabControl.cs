namespace Lanrovel.AddIn.Device8400.IOTabControls
{
    /// <summary>The terminal view "Stateline": parameter group "IODiagnosis".</summary>
    public class Device8400StatelineIOTabControl : DiagnosisParameterControl
    {
        public Device8400StatelineIOTabControl()
            : base("IODiagnosis")
        {
        }
    }
}
