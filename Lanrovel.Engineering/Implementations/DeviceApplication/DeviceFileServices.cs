/*
 * Deletes and writes files on a device by forwarding to the file-services adapter that the
 * connection's communication adapter supplies. When there is no connection or no adapter, both
 * methods return an error result naming the channel instead of throwing.
 */
using System;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.DeviceApplication.Contracts.Services;
using Lanrovel.Engineering.Infrastructure.ProgressNotification;

namespace Lanrovel.Implementations.DeviceApplication
{
    /// <summary>The files of devices, through the file services of the adapter of their connection.</summary>
    internal sealed class DeviceFileServices : IDeviceFileServices
    {
        public IResult DeleteFile(IConnection connection, string fileName)
        {
            IDeviceFileServicesAdapter files = Adapter(connection);
            return files == null ? NoFileServices(connection) : files.DeleteFile(connection, fileName);
        }

        public IResult WriteFile(IConnection connection, string fileName, byte[] content, IProgress<Percentage> progress)
        {
            IDeviceFileServicesAdapter files = Adapter(connection);
            return files == null ? NoFileServices(connection) : files.WriteFile(connection, fileName, content, progress);
        }

        private static IDeviceFileServicesAdapter Adapter(IConnection connection)
        {
            // A null connection gives a null adapter through the conditional access; for a real
            // connection, the channel and its communication adapter must be present.
            return connection?.Channel.CommunicationAdapter.GetDeviceFileServicesAdapter(connection);
        }

        private static IResult NoFileServices(IConnection connection)
        {
            // The message reads "<channel name> offers no file services"; without a connection it
            // reads "No connection offers no file services".
            return new Result(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} offers no file services", connection?.Channel.Name ?? "No connection"));
        }
    }
}
