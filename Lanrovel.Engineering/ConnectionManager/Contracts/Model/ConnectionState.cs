namespace Lanrovel.Engineering.ConnectionManager.Contracts.Model
{
    /// <summary>Whether a device is reached through an open connection.</summary>
    public enum ConnectionState
    {
        /// <summary>No connection, or its connection is closed.</summary>
        Offline,

        /// <summary>Its connection is open.</summary>
        Connected,

        /// <summary>The same state as <see cref="Connected"/>.</summary>
        Online = Connected,
    }
}
