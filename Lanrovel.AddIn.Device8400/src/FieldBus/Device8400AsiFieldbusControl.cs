namespace Lanrovel.AddIn.Device8400.FieldBus
{
    /// <summary>The diagnosis values of the Asi fieldbus: parameter group "AsiDiagnosis".</summary>
    public class Device8400AsiFieldbusControl : FieldbusDiagnosisControl
    {
        public Device8400AsiFieldbusControl()
            : base("AsiDiagnosis")
        {
        }
    }
}
