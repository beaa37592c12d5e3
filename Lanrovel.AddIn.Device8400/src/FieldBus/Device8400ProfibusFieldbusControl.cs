namespace Lanrovel.AddIn.Device8400.FieldBus
{
    /// <summary>The diagnosis values of the Profibus fieldbus: parameter group "ProfibusDiagnosis".</summary>
    public class Device8400ProfibusFieldbusControl : FieldbusDiagnosisControl
    {
        public Device8400ProfibusFieldbusControl()
            : base("ProfibusDiagnosis")
        {
        }
    }
}
