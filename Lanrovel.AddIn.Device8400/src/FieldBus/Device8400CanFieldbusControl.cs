namespace Lanrovel.AddIn.Device8400.FieldBus
{
    /// <summary>The diagnosis values of the Can fieldbus: parameter group "CanDiagnosis".</summary>
    public class Device8400CanFieldbusControl : FieldbusDiagnosisControl
    {
        public Device8400CanFieldbusControl()
            : base("CanDiagnosis")
        {
        }
    }
}
