using System;
using System.Configuration;
using Grpc.Core;
using CommunicationClient = Lanrovel.AdapterProtocol.gRPC.Generated.Communication.CommunicationClient;

namespace Lanrovel.Adapters.Communication.Ld2
{
    /// <summary>
    /// The gRPC client of the LD2 server (plain HTTP/2) at <see cref="ServerAddress"/>, made on first
    /// use and again after <see cref="ShutDown"/>.
    /// </summary>
    public sealed class GrpcClient
    {
        private static readonly object SyncRoot = new object();
        private static GrpcClient instance;
        private readonly Channel channel;

        private GrpcClient()
        {
            channel = new Channel(ServerAddress, ChannelCredentials.Insecure);
            CommunicationService = new CommunicationClient(channel);
        }

        /// <summary>
        /// Gets or sets host and port of the server: the application setting "Ld2ServerAddress",
        /// else 127.0.0.1:50051. A change takes effect with the next client.
        /// </summary>
        public static string ServerAddress { get; set; } = ConfigurationManager.AppSettings["Ld2ServerAddress"] ?? "127.0.0.1:50051";

        public static GrpcClient Instance
        {
            get
            {
                lock (SyncRoot)
                {
                    return instance ?? (instance = new GrpcClient());
                }
            }
        }

        public CommunicationClient CommunicationService { get; }

        /// <summary>
        /// Closes the connection to the server and waits for it, up to 5 s, so that gRPC's threads
        /// end with it; calls under way are left to end.
        /// </summary>
        public void ShutDown()
        {
            lock (SyncRoot)
            {
                if (instance == this)
                {
                    instance = null;
                }
            }

            channel.ShutdownAsync().Wait(TimeSpan.FromSeconds(5));
        }
    }
}
