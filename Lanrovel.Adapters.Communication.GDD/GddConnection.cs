using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Adapters.Communication.GDD
{
    /// <summary>A device on a GDD driver's link, by its address.</summary>
    public class GddConnection : IConnection
    {
        public GddConnection(GddChannel channel, string address)
        {
            Channel = channel;
            Address = address;
        }

        public string Address { get; }

        /// <inheritdoc />
        public IChannel Channel { get; }

        /// <inheritdoc />
        public bool IsOpen { get; internal set; }

        /// <inheritdoc />
        public Credentials Credentials { get; set; }
    }
}
