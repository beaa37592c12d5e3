/*
 * Argument of ClientLifetime; it carries only the ClientRequest base data.
 */
using System;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class ClientLifetimeRequest : ClientRequest
    {
    }
}
