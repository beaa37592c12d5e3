namespace Lanrovel.AddIn.Device8400.FieldBus
{
    /// <summary>The diagnosis values of the Interbus fieldbus: parameter group "InterbusDiagnosis".</summary>
    public class Device8400InterbusFieldbusControl : FieldbusDiagnosisControl
    {
        public Device8400InterbusFieldbusControl()
            : base("InterbusDiagnosis")
        {
        }
    }
}
