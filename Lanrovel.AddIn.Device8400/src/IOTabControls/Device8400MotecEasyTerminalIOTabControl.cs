namespace Lanrovel.AddIn.Device8400.IOTabControls
{
    /// <summary>The terminal view "MotecEasyTerminal": parameter group "IODiagnosis".</summary>
    public class Device8400MotecEasyTerminalIOTabControl : DiagnosisParameterControl
    {
        public Device8400MotecEasyTerminalIOTabControl()
            : base("IODiagnosis")
        {
        }
    }
}
