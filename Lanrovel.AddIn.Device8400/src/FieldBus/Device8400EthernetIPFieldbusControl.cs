namespace Lanrovel.AddIn.Device8400.FieldBus
{
    /// <summary>The diagnosis values of the EthernetIP fieldbus: parameter group "EthernetIPDiagnosis".</summary>
    public class Device8400EthernetIPFieldbusControl : FieldbusDiagnosisControl
    {
        public Device8400EthernetIPFieldbusControl()
            : base("EthernetIPDiagnosis")
        {
        }
    }
}
