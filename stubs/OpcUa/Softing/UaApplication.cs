// Stand-in for the client application object of the Softing OPC UA client SDK (namespace
// Softing.Opc.Ua.Client): endpoint discovery and session creation. A server is reached at its url when
// an in-process controller stand-in (OpcUa.StandIn.UaServer) listens there.
using System.Collections.Generic;
using Opc.Ua;
using OpcUa.StandIn;

namespace Softing.Opc.Ua.Client
{
    public enum SecurityPolicy
    {
        None,
        Basic256Sha256,
    }

    public enum MessageEncoding
    {
        Binary,
    }

    /// <summary>An endpoint a server offers; SecurityPolicy is the policy's display name.</summary>
    public class EndpointDescriptionEx
    {
        public string EndpointUrl { get; set; }

        public string ProductUri { get; set; }

        public MessageSecurityMode SecurityMode { get; set; }

        public string SecurityPolicy { get; set; }
    }

    public class UaApplication
    {
        public UaApplication(ApplicationConfiguration configuration)
        {
            Configuration = configuration;
        }

        public ApplicationConfiguration Configuration { get; }

        /// <summary>The endpoints of the server at the url; throws BadNoCommunication when none answers.</summary>
        public IList<EndpointDescriptionEx> GetEndpoints(string url)
        {
            var server = UaServer.Find(url) ?? throw new ServiceResultException(StatusCodes.BadNoCommunication);
            return server.GetEndpoints(url);
        }

        /// <summary>A session to the url, not yet connected.</summary>
        public ClientSession CreateSession(string url, MessageSecurityMode securityMode, SecurityPolicy securityPolicy, MessageEncoding encoding, UserIdentity userIdentity)
        {
            return new ClientSession(this, url, securityMode, userIdentity);
        }
    }
}
