using System.Collections.Concurrent;
using System.Threading;
using Lanrovel.Implementations.Communication;

namespace Lanrovel.Adapters.Communication.SOLTANO
{
    /// <summary>
    /// A driver of the Soltano service: its id is the driver's, its handle the service's channel
    /// once open. The items added to it are monitored in one monitoring group of the service.
    /// </summary>
    public class SoltanoChannel : ChannelBase<SoltanoConnection>
    {
        public SoltanoChannel(CommunicationAdapterSoltano communicationAdapter, string id)
            : base(communicationAdapter)
        {
            Id = id;
        }

        /// <inheritdoc />
        public override string Id { get; }

        /// <summary>Gets the driver's id: the service names its drivers by their ids only.</summary>
        public override string Name => Id;

        /// <summary>Gets or sets the service's handle of the open channel.</summary>
        public uint Handle { get; set; }

        /// <inheritdoc />
        public override bool IsOpen => Handle != 0;

        /// <summary>Gets or sets the service's handle of the channel's monitoring group; 0 while there is none.</summary>
        internal uint MonitoringGroup { get; set; }

        /// <summary>Gets or sets the count of updates received from the monitoring group so far.</summary>
        internal uint Received { get; set; }

        /// <summary>Gets or sets the timer that fetches the group's updates; null while there is no group.</summary>
        internal Timer Poll { get; set; }

        /// <summary>Gets the monitored items by their entry handles.</summary>
        internal ConcurrentDictionary<uint, SoltanoItem> Items { get; } = new ConcurrentDictionary<uint, SoltanoItem>();

        /// <inheritdoc />
        protected override SoltanoConnection NewConnection(string id) => new SoltanoConnection(this, id);

        /// <inheritdoc />
        protected override string IdOf(SoltanoConnection connection) => connection.Id;
    }
}
