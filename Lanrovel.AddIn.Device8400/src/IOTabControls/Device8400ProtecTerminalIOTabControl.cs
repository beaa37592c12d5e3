namespace Lanrovel.AddIn.Device8400.IOTabControls
{
    /// <summary>The terminal view "ProtecTerminal": parameter group "IODiagnosis".</summary>
    public class Device8400ProtecTerminalIOTabControl : DiagnosisParameterControl
    {
        public Device8400ProtecTerminalIOTabControl()
            : base("IODiagnosis")
        {
        }
    }
}
