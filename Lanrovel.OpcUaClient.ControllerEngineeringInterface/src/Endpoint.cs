/*
 * Data holder for one server endpoint: its URL, product URI, message security mode and security
 * policy.
 */
namespace Lanrovel.OpcUaClient.ControllerEngineeringInterface
{
  using Opc.Ua;
  using Softing.Opc.Ua.Client;

  public class Endpoint
  {
    public string Url { get; set; }

    public string ProductUri { get; set; }

    public MessageSecurityMode SecurityMode { get; set; }

    public SecurityPolicy SecurityPolicy { get; set; }
  }
}
