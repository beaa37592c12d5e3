namespace Lanrovel.AddIn.Device8400.IOTabControls
{
    /// <summary>The terminal view "MotecStandardTerminal": parameter group "IODiagnosis".</summary>
    public class Device8400MotecStandardTerminalIOTabControl : DiagnosisParameterControl
    {
        public Device8400MotecStandardTerminalIOTabControl()
            : base("IODiagnosis")
        {
        }
    }
}
