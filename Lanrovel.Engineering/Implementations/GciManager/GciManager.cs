/*
 * Gives access to a device's file system over the connection the device already has open.
 * GetGciConnection pairs that connection with its file-services adapter, or returns null if either
 * is missing. GetFileSize strips a leading "Device:" and turns backslashes into slashes before
 * asking the adapter. The handle owns nothing of its own, so closing it does nothing.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.GciManager.Contracts.Model;
using Lanrovel.Engineering.GciManager.Contracts.Services;
using Lanrovel.Implementations.ConnectionManager;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;

namespace Lanrovel.Implementations.GciManager
{
    /// <summary>
    /// Reaches a device's file system through the file services of its open connection; a path
    /// "Device:\NVM\file" is the device's "/NVM/file".
    /// </summary>
    internal sealed class GciManager : IGciManager
    {
        private const string DevicePrefix = "Device:";

        [Dependency]
        public DeviceItems Items { get; set; }

        public IGciConnection GetGciConnection(IDevice device)
        {
            IConnection connection = this.Items.GetOpenConnection(device);
            IDeviceFileServicesAdapter files = connection?.Channel.CommunicationAdapter.GetDeviceFileServicesAdapter(connection);
            return files == null ? null : new GciConnection(connection, files);
        }

        public uint? GetFileSize(IGciConnection connection, string path)
        {
            // Only handles made by GetGciConnection can be passed in; any other handle fails the
            // cast.
            var gci = (GciConnection)connection;
            // The match ignores case, so "device:" is stripped as well; paths without the prefix
            // pass unchanged except for the slashes.
            if (path.StartsWith(DevicePrefix, System.StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(DevicePrefix.Length);
            }

            // "Device:\NVM\par.dat" becomes "/NVM/par.dat". An error result gives null rather than
            // a size, so a missing file and a failed read look the same to the caller.
            IResult<uint> size = gci.Files.GetFileSize(gci.Connection, path.Replace('\\', '/'));
            return size.HasError ? (uint?)null : size.ResultObject;
        }

        /// <summary>Nothing to close: the device's connection stays open for the device.</summary>
        public void CloseConnection(IGciConnection connection)
        {
        }

        private sealed class GciConnection : IGciConnection
        {
            public GciConnection(IConnection connection, IDeviceFileServicesAdapter files)
            {
                this.Connection = connection;
                this.Files = files;
            }

            public IConnection Connection { get; }

            public IDeviceFileServicesAdapter Files { get; }
        }
    }
}
