/*
 * A terminal diagnosis control that shows the same parameter group as the other terminal view
 * classes and adds no members of its own.
 */
namespace Lanrovel.AddIn.Device8400.IOTabControls
{
    /// <summary>The terminal view "EthercatProfinetProfibusSafety": parameter group "IODiagnosis".</summary>
    public class Device8400EthercatProfinetProfibusSafetyIOTabControl : DiagnosisParameterControl
    {
        /// <summary>
        /// The group name is the only thing this type sets; everything else comes from
        /// DiagnosisParameterControl.
        /// </summary>
        public Device8400EthercatProfinetProfibusSafetyIOTabControl()
            : base("IODiagnosis")
        {
        }
    }
}
