namespace Lanrovel.OpcUaClient.Contracts
{
  using System.Collections.Generic;

  /// <summary>
  /// Methods of a controller's OPC UA server, found by the slash-separated browse path of their
  /// parent node, e.g. "Objects/EngineeringItf/ETC/ETC1".
  /// </summary>
  public interface IOpcUaMethods
  {
    bool NodeExists(string connectionId, string path);

    IEnumerable<string> GetMethodNames(string connectionId, string path);

    /// <summary>
    /// Calls the method and gives its output arguments; throws OpcUaMethodsException on a bad status.
    /// </summary>
    IEnumerable<object> Call(string connectionId, string path, string methodName, params object[] parameters);
  }
}
