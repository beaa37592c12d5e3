namespace Lanrovel.AddIn.Device8400.IOTabControls
{
    /// <summary>The terminal view "Asi": parameter group "IODiagnosis".</summary>
    public class Device8400AsiIOTabControl : DiagnosisParameterControl
    {
        public Device8400AsiIOTabControl()
            : base("IODiagnosis")
        {
        }
    }
}
