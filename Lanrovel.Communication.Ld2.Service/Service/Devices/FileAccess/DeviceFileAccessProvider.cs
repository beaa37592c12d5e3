/*
 * Gives each client one file-access object for this provider's connection and device file system.
 * The object is created on the client's first request and returned again on later requests, but
 * only while the connection is open.
 */
using System.Collections.Concurrent;
using Ld2Devices;
using Lanrovel.Communication.Ld2.Service.Cache;
using Lanrovel.Communication.Ld2.Service.Contracts.Devices.FileAccess;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Devices.FileAccess;

public sealed class DeviceFileAccessProvider(Connection connection, DeviceFileSystem files) : IDeviceFileAccessProvider
{
    private readonly ConcurrentDictionary<ClientHandle, DeviceFileAccess> clients = new();

    /// <summary>
    /// A closed connection makes the call throw at once rather than return a faulted task.
    /// ConcurrentDictionary.GetOrAdd can run the factory more than once under a race, but only one
    /// object is stored and returned.
    /// </summary>
    public Task<IDeviceFileAccess> RequestByClient(ClientHandle client) => connection.IsOpen
        ? Task.FromResult<IDeviceFileAccess>(clients.GetOrAdd(client, _ => new DeviceFileAccess(connection, files)))
        : throw new InvalidOperationException($"Connection {connection.Info.Id} is not open");
}
