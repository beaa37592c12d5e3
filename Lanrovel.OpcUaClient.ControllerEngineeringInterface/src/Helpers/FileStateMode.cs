/*
 * Mode bits for file access, each a distinct power of two.
 */
namespace Lanrovel.OpcUaClient.ControllerEngineeringInterface.Helpers
{
  public enum FileStateMode
  {
    Read = 0x01,
    Write = 0x02,
    EraseExisting = 0x04,
    Append = 0x08
  };
}
