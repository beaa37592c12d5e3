using Lanrovel.Adapters.Communication.GDD.Contracts;
using Lanrovel.Implementations.Communication;

namespace Lanrovel.Adapters.Communication.GDD
{
    /// <summary>The channel of one GDD driver, named as the driver; its connections are devices by address.</summary>
    public class GddChannel : ChannelBase<GddConnection>
    {
        public GddChannel(CommunicationAdapterGdd communicationAdapter, IDriver driver)
            : base(communicationAdapter)
        {
            Driver = driver;
        }

        public IDriver Driver { get; }

        /// <inheritdoc />
        public override string Id => Driver.Name;

        /// <inheritdoc />
        public override string Name => Driver.Name;

        /// <inheritdoc />
        public override bool IsOpen => Opened;

        /// <summary>Gets or sets whether the driver is open for the channel.</summary>
        internal bool Opened { get; set; }

        /// <inheritdoc />
        protected override GddConnection NewConnection(string id) => new GddConnection(this, id);

        /// <inheritdoc />
        protected override string IdOf(GddConnection connection) => connection.Address;
    }
}
