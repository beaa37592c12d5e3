using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Adapters.Communication.Ld2
{
    /// <summary>
    /// Connection to one device of an <see cref="AdsLd2Channel"/>; its access path is the device's
    /// bus address and its handle the server's.
    /// </summary>
    public class AdsLd2Connection : IConnection
    {
        public AdsLd2Connection(AdsLd2Channel channel, string id)
        {
            Channel = channel;
            AccessPath = id;
        }

        /// <summary>Gets or sets the server's handle of the connection.</summary>
        public int ConnectionHandle { get; set; }

        /// <summary>Gets the device's address on the bus.</summary>
        public string AccessPath { get; }

        /// <inheritdoc />
        public IChannel Channel { get; }

        /// <inheritdoc />
        public bool IsOpen { get; private set; }

        /// <inheritdoc />
        public Credentials Credentials { get; set; }

        /// <summary>A connection is another's when both name the same device: the same channel and address.</summary>
        public override bool Equals(object obj) => obj is AdsLd2Connection other && other.Channel.Id == Channel.Id && other.AccessPath == AccessPath;

        /// <inheritdoc />
        public override int GetHashCode() => AccessPath?.GetHashCode() ?? 0;

        internal void Open()
        {
            IsOpen = true;
        }

        internal void Close()
        {
            IsOpen = false;
        }
    }
}
