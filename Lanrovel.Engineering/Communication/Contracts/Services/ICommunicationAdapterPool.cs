using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Engineering.Communication.Contracts.Services
{
    /// <summary>The communication adapters of the application and the channels they offer.</summary>
    public interface ICommunicationAdapterPool
    {
        void Register(ICommunicationAdapter communicationAdapter);

        /// <summary>The channels that the registered adapters offer now.</summary>
        ReadOnlyCollection<IChannel> GetAvailableChannels();

        /// <summary>Shuts the registered adapters down: they close their channels and end their streams.</summary>
        void ShutDown();
    }
}
