using System;
using System.Threading.Tasks;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Infrastructure.ProgressNotification;

namespace Lanrovel.Adapters.Communication.Ld2
{
    /// <summary>
    /// File services of LD2 devices, through the channel of the connection. The channel reads,
    /// measures, finds and deletes files; it writes none and deletes no directory.
    /// </summary>
    public class AdsLd2FileAdapter : IDeviceFileServicesAdapter
    {
        private const string NotSupported = "Not supported by the LD2 channel";

        /// <inheritdoc />
        public Task<IResult<byte[]>> ReadFile(IConnection connection, string path, IProgress<Percentage> progress) =>
            ((AdsLd2Channel)connection.Channel).ReadFile(path, progress, connection);

        /// <inheritdoc />
        public IResult WriteFile(IConnection connection, string path, byte[] data, IProgress<Percentage> progress) => new Result(NotSupported);

        /// <inheritdoc />
        public IResult<uint> GetFileSize(IConnection connection, string path) => ((AdsLd2Channel)connection.Channel).GetFileSize(path, connection);

        /// <inheritdoc />
        public IResult<bool> FileExists(IConnection connection, string path) => ((AdsLd2Channel)connection.Channel).FileExists(path, connection);

        /// <inheritdoc />
        public IResult DeleteFile(IConnection connection, string path) => ((AdsLd2Channel)connection.Channel).DeleteFile(path, connection);

        /// <inheritdoc />
        public IResult DeleteDirectory(IConnection connection, string path) => new Result(NotSupported);
    }
}
