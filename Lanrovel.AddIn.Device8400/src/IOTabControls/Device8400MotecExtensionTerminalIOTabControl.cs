namespace Lanrovel.AddIn.Device8400.IOTabControls
{
    /// <summary>The terminal view "MotecExtensionTerminal": parameter group "IODiagnosis".</summary>
    public class Device8400MotecExtensionTerminalIOTabControl : DiagnosisParameterControl
    {
        public Device8400MotecExtensionTerminalIOTabControl()
            : base("IODiagnosis")
        {
        }
    }
}
