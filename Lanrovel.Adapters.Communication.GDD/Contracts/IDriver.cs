namespace Lanrovel.Adapters.Communication.GDD.Contracts
{
    /// <summary>
    /// A driver of the GDDrivers folder: one kind of link to devices, offered by
    /// <see cref="CommunicationAdapterGdd"/> as a channel of the driver's name. A device is reached by
    /// its address, its parameters by code and subcode.
    /// </summary>
    public interface IDriver
    {
        /// <summary>Gets the name of the link, which is the channel's name.</summary>
        string Name { get; }

        /// <summary>Opens the link to the device; false when the device does not answer.</summary>
        bool Connect(string address);

        /// <summary>Closes the link to the device.</summary>
        void Disconnect(string address);

        /// <summary>The parameter's value; throws an IOException when the device does not answer or has no such parameter.</summary>
        object Read(string address, int code, int subCode);

        /// <summary>Sets the parameter; throws an IOException when the device does not answer or refuses the value.</summary>
        void Write(string address, int code, int subCode, object value);
    }
}
