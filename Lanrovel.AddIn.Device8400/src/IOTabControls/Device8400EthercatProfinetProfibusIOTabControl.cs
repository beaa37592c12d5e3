namespace Lanrovel.AddIn.Device8400.IOTabControls
{
    /// <summary>The terminal view "EthercatProfinetProfibus": parameter group "IODiagnosis".</summary>
    public class Device8400EthercatProfinetProfibusIOTabControl : DiagnosisParameterControl
    {
        public Device8400EthercatProfinetProfibusIOTabControl()
            : base("IODiagnosis")
        {
        }
    }
}
