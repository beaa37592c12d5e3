using Lanrovel.Implementations.Communication;

namespace Lanrovel.Adapters.Communication.Opc
{
    /// <summary>
    /// The communication adapter for OPC (classic) servers. The repository holds no OPC client, so
    /// the adapter finds no channel; a channel, connection or item of another adapter handed to it
    /// is refused.
    /// </summary>
    public class CommunicationAdapterOpc : AdapterWithoutChannels
    {
        public CommunicationAdapterOpc()
            : base("OPC")
        {
        }
    }
}
