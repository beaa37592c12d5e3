namespace Lanrovel.AddIn.Device8400.IOTabControls
{
    /// <summary>The terminal view "Can": parameter group "IODiagnosis".</summary>
    public class Device8400CanIOTabControl : DiagnosisParameterControl
    {
        public Device8400CanIOTabControl()
            : base("IODiagnosis")
        {
        }
    }
}
