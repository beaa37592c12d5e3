/*
 * Enumerations for what a session is opened for and which field-bus adapter is meant.
 */
namespace Lanrovel.OpcUaClient.ControllerEngineeringInterface
{
  public enum SessionPurpose
  {
    None,
    Device,
    Ecat,
    Scan,
  }

  public enum FiledBusApapter
  {
    None,
    ECT1,
    ECT2,
    CAN1,
    CAN2,
  }
}
