/*
 * Collects adapters in registration order, and every member locks the list, so registering and
 * shutting down take turns. Channels from all adapters are merged in registration order, and
 * ShutDown calls each adapter's ShutDown in turn.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;

namespace Lanrovel.Implementations.Communication
{
    /// <summary>The registered communication adapters, in the order of registration.</summary>
    public class CommunicationAdapterPool : ICommunicationAdapterPool
    {
        private readonly List<ICommunicationAdapter> adapters = new List<ICommunicationAdapter>();

        public void Register(ICommunicationAdapter communicationAdapter)
        {
            lock (this.adapters)
            {
                this.adapters.Add(communicationAdapter);
            }
        }

        public ReadOnlyCollection<IChannel> GetAvailableChannels()
        {
            lock (this.adapters)
            {
                return new ReadOnlyCollection<IChannel>(this.adapters.SelectMany(adapter => adapter.SearchAvailableChannels()));
            }
        }

        public void ShutDown()
        {
            lock (this.adapters)
            {
                // An adapter that throws ends the loop, and adapters after it are not shut down.
                this.adapters.ForEach(adapter => adapter.ShutDown());
            }
        }
    }
}
