namespace Lanrovel.AddIn.Device8400.FieldBus
{
    /// <summary>The diagnosis values of the PowerLink fieldbus: parameter group "PowerLinkDiagnosis".</summary>
    public class Device8400PowerLinkFieldbusControl : FieldbusDiagnosisControl
    {
        public Device8400PowerLinkFieldbusControl()
            : base("PowerLinkDiagnosis")
        {
        }
    }
}
