namespace Lanrovel.AddIn.Device8400.FieldBus
{
    /// <summary>The diagnosis values of the EtherCat fieldbus: parameter group "EtherCatDiagnosis".</summary>
    public class Device8400EtherCatFieldbusControl : FieldbusDiagnosisControl
    {
        public Device8400EtherCatFieldbusControl()
            : base("EtherCatDiagnosis")
        {
        }
    }
}
