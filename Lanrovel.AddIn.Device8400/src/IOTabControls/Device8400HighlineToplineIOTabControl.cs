namespace Lanrovel.AddIn.Device8400.IOTabControls
{
    /// <summary>The terminal view "HighlineTopline": parameter group "IODiagnosis".</summary>
    public class Device8400HighlineToplineIOTabControl : DiagnosisParameterControl
    {
        public Device8400HighlineToplineIOTabControl()
            : base("IODiagnosis")
        {
        }
    }
}
