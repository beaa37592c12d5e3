/*
 * Groups a node id with a .NET data type, a list of client handles and an arbitrary handle object.
 */
namespace Lanrovel.OpcUaClient.ControllerEngineeringInterface
{
  using System;
  using System.Collections.Generic;

  using Opc.Ua;

  public class Node
  {
    public NodeId NodeId { get; set; }

    public Type DataType { get; set; }

    public IList<int> ClientHandle { get; set; }

    public object Handle { get; set; }
  }
}
