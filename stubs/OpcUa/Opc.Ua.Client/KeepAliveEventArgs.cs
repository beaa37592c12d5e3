// Stand-in for the keep-alive event data of the OPC UA client stack (namespace Opc.Ua.Client).
using System;

namespace Opc.Ua.Client
{
    /// <summary>Status is null while the server answers, else the error that the check met.</summary>
    public class KeepAliveEventArgs : EventArgs
    {
        public KeepAliveEventArgs(ServiceResult status)
        {
            Status = status;
        }

        public ServiceResult Status { get; }
    }
}
