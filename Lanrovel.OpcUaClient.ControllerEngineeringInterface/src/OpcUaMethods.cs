/*
 * Implements IOpcUaMethods over a single ControllerSession: it resolves a method-holding node by
 * path, lists its children or calls one child method. Path resolution goes through one lazily
 * created MethodsNodeSet, so its path cache persists across all calls on this instance.
 */
namespace Lanrovel.OpcUaClient.ControllerEngineeringInterface
{
  using System.Collections.Generic;
  using System.Linq;

  using Lanrovel.OpcUaClient.Contracts;

  using Opc.Ua;

  using Softing.Opc.Ua.Client;

  internal class OpcUaMethods : IOpcUaMethods
  {
    private MethodsNodeSet methodsNodeSet;

    public OpcUaMethods(ControllerSession controllerSession)
    {
      this.ControllerSession = controllerSession;
    }

    public ControllerSession ControllerSession { get; }

    /// <summary>
    /// Created on first use and reused afterwards.
    /// </summary>
    private MethodsNodeSet MethodsNodeSet => this.methodsNodeSet ?? (this.methodsNodeSet = new MethodsNodeSet(this.ControllerSession));

    public bool NodeExists(string connectionId, string path)
    {
      NodeId methodsParent = this.MethodsNodeSet.Browse(path);

      return methodsParent != null;
    }

    /// <summary>
    /// Returns every child's browse name as text, or an empty sequence when the path does not
    /// resolve.
    /// </summary>
    public IEnumerable<string> GetMethodNames(string connectionId, string path)
    {
      NodeId methodsParent = this.MethodsNodeSet.Browse(path);

      if (methodsParent == null)
        return Enumerable.Empty<string>();

      var children = this.ControllerSession.Session.Browse(methodsParent);
      return children.Select(m => m.BrowseName.ToString());
    }

    /// <summary>
    /// Returns null when either the path or the method name is not found; throws
    /// OpcUaMethodsException when the server reports a bad status, otherwise the method's output
    /// values.
    /// </summary>
    public IEnumerable<object> Call(string connectionId, string path, string methodName, params object[] parameters)
    {
      NodeId methodsParent = this.MethodsNodeSet.Browse(path);

      if (methodsParent == null)
        return null;

      NodeId methodId = this.MethodsNodeSet.GetMethodNodeId(methodsParent, methodName);

      if (methodId == null)
        return null;

      // The method is invoked on the session's Etc1Root object node.
      ClientMethod function = new ClientMethod(this.ControllerSession.Session, this.ControllerSession.Etc1Root, methodId, methodName);
      StatusCode status = function.Call(parameters, out IList<object> results);

      // check if the call succeeded
      if (StatusCode.IsBad(status))
        throw new OpcUaMethodsException($"Call of method '{methodName}' failed with status code {status}.");

      return results;
    }
  }
}
