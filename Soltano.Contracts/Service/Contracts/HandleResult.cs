using System;

namespace Soltano.Service.Contracts
{
    /// <summary> The handle of what a call registered (client, channel, connection, group, entry). </summary>
    [Serializable]
    public class HandleResult : ServerResult
    {
        public HandleResult() { }

        public HandleResult(uint handle)
        {
            Handle = handle;
        }

        public HandleResult(Error error) : base(error) { }

        public HandleResult(ServerResult result) : base(result)
        {
            Handle = (result as HandleResult)?.Handle ?? 0;
        }

        public uint Handle { get; }
    }
}
