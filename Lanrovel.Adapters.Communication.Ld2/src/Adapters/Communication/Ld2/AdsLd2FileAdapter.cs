/*
 * Serves device files of an LD2 connection. Reading, size, existence and file deletion are handed
 * to the connection's AdsLd2Channel. Writing talks to the gRPC CommunicationService itself, in two
 * steps: an init call that returns a file handle, then a client stream that carries the content
 * under that handle. Directory deletion always fails with a fixed message.
 */
using System;
using System.Diagnostics;
using Google.Protobuf;
using Grpc.Core;
using Lanrovel.AdapterProtocol.gRPC.Generated;
using System.Threading.Tasks;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Infrastructure.ProgressNotification;

namespace Lanrovel.Adapters.Communication.Ld2
{
    /// <summary>
    /// File services of LD2 devices, through the channel of the connection. The channel reads,
    /// measures, finds and deletes files; this adapter writes them; no directory is deleted.
    /// </summary>
    public class AdsLd2FileAdapter : IDeviceFileServicesAdapter
    {
        private const string NotSupported = "Not supported by the LD2 channel";

        /// <inheritdoc />
        public Task<IResult<byte[]>> ReadFile(IConnection connection, string path, IProgress<Percentage> progress) =>
            ((AdsLd2Channel)connection.Channel).ReadFile(path, progress, connection);

        /// <inheritdoc />
        public IResult WriteFile(IConnection connection, string path, byte[] data, IProgress<Percentage> progress)
        {
            // The casts run outside the try, so a connection of another adapter throws
            // InvalidCastException instead of returning an error result.
            var channel = new ChannelHandle { Value = ((AdsLd2Channel)connection.Channel).Handle };
            var device = new ConnectionHandle { Value = ((AdsLd2Connection)connection).ConnectionHandle };
            // The process id identifies this client in both requests.
            int client = Process.GetCurrentProcess().Id;
            try
            {
                var service = GrpcClient.Instance.CommunicationService;
                // The init call announces the full size and an empty hash algorithm name, and
                // returns the handle the stream must use.
                WriteFileInitResponse start = service.WriteFileInit(new WriteFileInitRequest { Client = client, HandleChannel = channel, HandleConnection = device, FilePath = path, FileSize = data.Length, HashAlgorithmName = string.Empty });
                using (var call = service.WriteFile())
                {
                    // The whole file goes as one message, and Wait blocks until it is sent; task
                    // failures arrive wrapped in AggregateException, which the catch handles.
                    call.RequestStream.WriteAsync(new WriteFileRequest { Client = client, HandleChannel = channel, HandleConnection = device, FileHandle = start.FileHandle, Content = ByteString.CopyFrom(data) }).Wait();
                    call.RequestStream.CompleteAsync().Wait();
                    // Result blocks for the server's single reply; when HashOk is false the error
                    // names the path and no progress is reported.
                    if (!call.ResponseAsync.Result.HashOk)
                    {
                        return new Result("The device did not take " + path);
                    }
                }

                // Progress jumps straight to 100 once, only after a successful write.
                progress?.Report(new Percentage(100));
                return new Result();
            }
            catch (Exception exception) when (exception is RpcException || exception is AggregateException)
            {
                // RPC failures and wrapped task failures become an error result with their
                // message; other exceptions reach the caller.
                return new Result(exception.Message);
            }
        }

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
