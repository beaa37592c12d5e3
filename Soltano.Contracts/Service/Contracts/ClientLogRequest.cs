/*
 * A client request carrying one text in Txt.
 */
using System;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class ClientLogRequest : ClientRequest
    {
        public string Txt { get; set; }
    }
}
