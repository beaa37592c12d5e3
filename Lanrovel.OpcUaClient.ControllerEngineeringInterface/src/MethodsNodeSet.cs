/*
 * Resolves slash-separated browse-name paths to NodeIds by walking the server's address space one
 * level at a time, and finds method nodes under a resolved parent. Browsing goes through the
 * ClientSession held by the given ControllerSession, read fresh on each access. Successful path
 * lookups are cached per instance, so repeated calls for the same path skip the walk. Every node
 * inspected is logged by display name.
 */
namespace Lanrovel.OpcUaClient.ControllerEngineeringInterface
{
  using System.Collections.Generic;

  using Opc.Ua;

  using log4net;

  using Softing.Opc.Ua.Client;

  internal class MethodsNodeSet
  {
    private readonly ControllerSession controllerSession;

    /// <summary>
    /// Cache of resolved paths; only hits are stored, so a path that failed is walked again on the
    /// next call.
    /// </summary>
    private readonly Dictionary<string, NodeId> nodeSets = new Dictionary<string, NodeId>();

    public MethodsNodeSet(ControllerSession controllerSession)
    {
      this.controllerSession = controllerSession;
      this.Logger = LogManager.GetLogger(typeof(MethodsNodeSet));
    }

    /// <summary>
    /// Returns the first direct child of parentNode whose browse name equals methodName, or null
    /// when none matches.
    /// </summary>
    public NodeId GetMethodNodeId(NodeId parentNode, string methodName)
    {
      var children = this.Session.Browse(parentNode);
      foreach (ReferenceDescriptionEx child in children)
      {
        this.Logger?.InfoFormat($"  -{child.DisplayName}");
        if (child.BrowseName.Name == methodName)
        {
          // A new NodeId is built from the identifier and namespace index of the expanded node id
          // the browse returned.
          return new NodeId(child.NodeId.Identifier, child.NodeId.NamespaceIndex);
        }
      }

      return null;
    }

    /// <summary>
    /// Checks the cache first; on a miss it browses from the top level of the address space and
    /// walks the path from there.
    /// </summary>
    public NodeId Browse(string path)
    {
      this.Logger?.InfoFormat($"Browse for: " + path);

      this.Logger?.InfoFormat("This is the address space of server: {0}", this.Session.Url);

      if (this.nodeSets.TryGetValue(path, out NodeId existing))
        return existing;

      // browse the server's address space
      IList<ReferenceDescriptionEx> references = this.Session.Browse((NodeId)null);

      if (references != null)
      {
        var node = this.GetNodeId(references, path);
        if (node != null)
        {
          this.nodeSets[path] = node;
          return node;
        }
      }

      return null;
    }

    /// <summary>
    /// Matches the first path step against the given references, then recurses on that node's
    /// children with the remaining steps. For "A/B/C", "A" is found at this level, its children are
    /// browsed, and the call repeats with "B/C", then "C", which returns its NodeId.
    /// </summary>
    private NodeId GetNodeId(IList<ReferenceDescriptionEx> referenceDescriptions, string path)
    {
      var steps = path.Split('/');
      if (steps.Length == 0)
        return null;

      foreach (ReferenceDescriptionEx referenceDescriptionEx in referenceDescriptions)
      {
        this.Logger?.InfoFormat($"  -{referenceDescriptionEx.DisplayName}");
        if (referenceDescriptionEx.BrowseName.Name == steps[0])
        {
          if (steps.Length == 1)
          {
            return new NodeId(referenceDescriptionEx.NodeId.Identifier, referenceDescriptionEx.NodeId.NamespaceIndex);
          }

          IList<ReferenceDescriptionEx> children = this.GetChildren(referenceDescriptionEx);
          string restOfPath = string.Join("/", steps, 1, steps.Length - 1);
          // Only the first reference whose name matches is followed; if the rest of the path fails
          // under it, null comes back without trying other matches.
          return this.GetNodeId(children, restOfPath);
        }
      }

      return null;
    }

    private IList<ReferenceDescriptionEx> GetChildren(ReferenceDescriptionEx referenceDescription)
    {
      var parent = new NodeId(referenceDescription.NodeId.Identifier, referenceDescription.NodeId.NamespaceIndex);
      return this.Session.Browse(parent);
    }

    /// <summary>
    /// Read through the controller session on every use.
    /// </summary>
    private ClientSession Session => this.controllerSession.Session;

    private ILog Logger { get; }
  }
}
