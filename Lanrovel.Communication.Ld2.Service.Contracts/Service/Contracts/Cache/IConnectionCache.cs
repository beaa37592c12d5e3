using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Contracts.Cache;

public interface IConnectionCache
{
    IConnection? Get(ConnectionHandle handle);

    /// <summary>
    /// Scans the channel and makes a connection for each identified device whose address starts with the
    /// scan path's path part ("path/user/password").
    /// </summary>
    Task<IEnumerable<ConnectionInfo>> AutoFillAsync(ClientHandle client, string scanPath);

    /// <summary>
    /// The connection to the device at the address ("address/user/password"), made when there is none.
    /// </summary>
    ConnectionInfo CreateConnection(string address, ClientHandle client);

    void Remove(ConnectionHandle handle, ClientHandle client);
}
