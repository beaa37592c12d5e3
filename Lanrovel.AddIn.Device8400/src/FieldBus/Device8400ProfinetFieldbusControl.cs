namespace Lanrovel.AddIn.Device8400.FieldBus
{
    /// <summary>The diagnosis values of the Profinet fieldbus: parameter group "ProfinetDiagnosis".</summary>
    public class Device8400ProfinetFieldbusControl : FieldbusDiagnosisControl
    {
        public Device8400ProfinetFieldbusControl()
            : base("ProfinetDiagnosis")
        {
        }
    }
}
