using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Contracts.Devices.FileAccess;

public interface IDeviceFileAccessProvider
{
    /// <summary>
    /// The client's file access to the device, with its own current directory; the connection must be open.
    /// </summary>
    Task<IDeviceFileAccess> RequestByClient(ClientHandle client);
}
