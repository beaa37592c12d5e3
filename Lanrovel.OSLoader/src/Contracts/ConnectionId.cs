namespace Lanrovel.OSLoader.Contracts
{
    /// <summary>The address of a device to load: an IP address, or another id such as an adapter number.</summary>
    public class ConnectionId
    {
        public string Id { get; set; }

        public bool IsIp { get; set; }
    }
}
