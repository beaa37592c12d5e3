namespace Lanrovel.AddIn.Device8400.FieldBus
{
    /// <summary>The diagnosis values of the ModbusTcpIp fieldbus: parameter group "ModbusTcpIpDiagnosis".</summary>
    public class Device8400ModbusTcpIpFieldbusControl : FieldbusDiagnosisControl
    {
        public Device8400ModbusTcpIpFieldbusControl()
            : base("ModbusTcpIpDiagnosis")
        {
        }
    }
}
