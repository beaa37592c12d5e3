using Lanrovel.Engineering.GciManager.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.GciManager.Contracts.Services
{
    /// <summary>Connections to the services of devices, such as their file systems.</summary>
    public interface IGciManager
    {
        /// <summary>A connection to the device; null when the device cannot be reached.</summary>
        IGciConnection GetGciConnection(IDevice device);

        /// <summary>The size of a file of the device ("Device:\folder\file"); null when there is no such file.</summary>
        uint? GetFileSize(IGciConnection connection, string path);

        void CloseConnection(IGciConnection connection);
    }
}
