/*
 * Starts the LD2 server from Program.Build on a free port, then builds a gRPC client against the
 * address it bound. It also fetches the handle of the program's channel, which every later request
 * must carry. The helpers then open that channel, open a device connection and define items on it,
 * all under one fixed client id.
 */
using Grpc.Net.Client;
using Lanrovel.AdapterProtocol.gRPC.Generated;
using Lanrovel.Communication.Ld2.Server;
using Microsoft.AspNetCore.Builder;

namespace Ld2Server.Tests;

/// <summary>
/// The LD2 server as the program builds it, on an ephemeral port of 127.0.0.1, with the shipped device
/// and device settings files, and a gRPC client of it.
/// </summary>
internal sealed class Ld2TestServer : IAsyncDisposable
{
    /// <summary>
    /// Every request of the tests carries this id, so the server sees a single client throughout.
    /// </summary>
    public const int ClientId = 4711;
    public const string Servo = "10.0.0.1.2.1:1001";

    private readonly GrpcChannel grpcChannel;

    private Ld2TestServer(WebApplication app)
    {
        App = app;
        // The constructor runs only after the app has started, so the first URL holds the port the
        // server actually chose for Port=0.
        grpcChannel = GrpcChannel.ForAddress(app.Urls.First());
        Client = new Communication.CommunicationClient(grpcChannel);
    }

    public WebApplication App { get; }

    public Communication.CommunicationClient Client { get; }

    /// <summary>
    /// This starts as an empty handle; StartAsync replaces it before any test uses it.
    /// </summary>
    public ChannelHandle Channel { get; private set; } = new();

    public static async Task<Ld2TestServer> StartAsync()
    {
        var app = Program.Build(["--Ld2Server:Port=0"]);
        await app.StartAsync();
        var server = new Ld2TestServer(app);
        // The handle comes from the server for Program.ChannelId, so it has to be fetched before
        // any channel or connection request can name the channel.
        server.Channel = new ChannelHandle { Value = server.Client.GetChannelHandleValue(new ChannelHandleRequest { ChannelId = Program.ChannelId }).Handle };
        return server;
    }

    public async Task<ChannelStateResponse> OpenChannelAsync() =>
        await Client.OpenChannelAsync(new ChannelOpenRequest { Client = ClientId, HandleChannel = Channel });

    /// <summary>
    /// Opens the channel and an open connection to the device at the address.
    /// </summary>
    public async Task<ConnectionHandle> OpenConnectionAsync(string address = Servo)
    {
        await OpenChannelAsync();
        // The connection address is the device address with "/user/" appended.
        var connection = (await Client.GetConnectionAsync(new GetConnectionRequest { Client = ClientId, HandleChannel = Channel, Address = address + "/user/" })).Info.Handle;
        await Client.OpenOrCloseConnectionAsync(new ConnectionOpenCloseRequest { Client = ClientId, HandleChannel = Channel, HandleConnection = connection, DoOpen = true });
        return connection;
    }

    public async Task<ItemDefinitionInfo> CreateDefinitionAsync(ConnectionHandle connection, int index, int subIndex, ItemDataType dataType)
    {
        var request = new CreateItemDefinitionRequest { Client = ClientId, HandleChannel = Channel, HandleConnection = connection };
        request.Configs.Add(new ItemDefinitionConfiguration { Address = new ItemAddress { Major = index, Minor = subIndex }, DataType = dataType, IsActive = true });
        // Single throws unless the server returns exactly one info for the one configuration sent.
        return (await Client.CreateItemDefinitionsAsync(request)).Infos.Single();
    }

    public async ValueTask DisposeAsync()
    {
        // The client channel is closed before the server stops, and the stop waits at most 2 s.
        grpcChannel.Dispose();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await App.StopAsync(timeout.Token);
        await App.DisposeAsync();
    }
}
