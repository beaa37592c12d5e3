using System.Collections.Generic;

namespace Lanrovel.Engineering.Firmware.Contracts.Strategies
{
    /// <summary>A download that transfers files to a device's file server (SFTP or OPC UA).</summary>
    public interface IFirmwareDownloadTransferConnect
    {
        IResult<IDictionary<ConnectionResultType, object>> Connect(string communicationType, string ipAddress, string path, string user,
            IAuthenticationObject authenticationObject, ReadOnlyCollection<byte> additionalData);
    }
}
