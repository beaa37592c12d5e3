/*
 * Argument of SetClientInfo, carrying the client's info text.
 */
using System;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class SetClientInfoRequest : ClientRequest
    {
        public string Info { get; set; }
    }
}
