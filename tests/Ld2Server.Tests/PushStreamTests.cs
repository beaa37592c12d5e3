/*
 * Checks that the server's push streams deliver events over gRPC: channel state, connection
 * changes and item value changes. Each test subscribes first and then drives the server through
 * Ld2TestServer, so every event raised afterwards lands on an open stream. Items are placed in a
 * polling group, whose reads produce the data pushes. The second test shows that the
 * SuspendDataChange mode holds pushes back until ResumeDataChange.
 */
using Grpc.Core;
using Lanrovel.AdapterProtocol.gRPC.Generated;
using Xunit;

namespace Ld2Server.Tests;

public class PushStreamTests
{
    /// <summary>
    /// All subscriptions send this one request, which carries the same client id as the server
    /// helper's requests.
    /// </summary>
    private static readonly EmptyRequest Client = new() { Client = Ld2TestServer.ClientId };

    [Fact]
    public async Task ChannelConnectionAndDataChangesReachTheClient()
    {
        await using var server = await Ld2TestServer.StartAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The streams are opened before the connection, so the channel and connection events
        // caused by OpenConnectionAsync are not missed.
        using var channelStates = server.Client.NotifyOnChannelStateChange(Client, cancellationToken: timeout.Token);
        using var connectionChanges = server.Client.NotifyOnConnectionChange(Client, cancellationToken: timeout.Token);
        using var dataChanges = server.Client.NotifyOnDataReceived(Client, cancellationToken: timeout.Token);

        var connection = await server.OpenConnectionAsync();
        Assert.True(await channelStates.ResponseStream.MoveNext(timeout.Token));
        // Opening the channel must push the Operational state, flagged as a change.
        Assert.Equal((ChannelStateType.Operational, true), (channelStates.ResponseStream.Current.State.State, channelStates.ResponseStream.Current.State.StateChanged));
        Assert.True(await connectionChanges.ResponseStream.MoveNext(timeout.Token));
        Assert.Equal((connection.Value, true), (connectionChanges.ResponseStream.Current.HandleConnection.Value, connectionChanges.ResponseStream.Current.IsOpen));

        var item = await AddGroupedItemAsync(server, connection);
        // The first push after the item joins the group carries its current value, which the test
        // expects to be 3000.
        var first = await NextValuesAsync(dataChanges, timeout.Token);
        Assert.Equal((item.Value, 3000), (first.HandleItem.Value, first.Value.NumberIntValue));
        await WriteAsync(server, item, 2500);
        Assert.Equal(2500, (await NextValuesAsync(dataChanges, timeout.Token)).Value.NumberIntValue);
    }

    [Fact]
    public async Task SuspendedDataChangesComeAfterResume()
    {
        await using var server = await Ld2TestServer.StartAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var dataChanges = server.Client.NotifyOnDataReceived(Client, cancellationToken: timeout.Token);
        var connection = await server.OpenConnectionAsync();
        var mode = new AdapterSetOperationModeRequest { Client = Ld2TestServer.ClientId, Mode = OperationMode.SuspendDataChange };
        await server.Client.SetAdapterOperationModeAsync(mode);

        var item = await AddGroupedItemAsync(server, connection);
        // The wait starts before the write. The 500 ms delay spans many 50 ms group intervals, and
        // no value may arrive in that time while data changes are suspended.
        var next = NextValuesAsync(dataChanges, timeout.Token);
        await Task.Delay(500);
        Assert.False(next.IsCompleted);
        await WriteAsync(server, item, 2500);
        mode.Mode = OperationMode.ResumeDataChange;
        await server.Client.SetAdapterOperationModeAsync(mode);
        // The awaited value is the 2500 written while suspended, which proves the push was held
        // back and not dropped.
        Assert.Equal(2500, (await next).Value.NumberIntValue);
    }

    private static async Task<ItemHandle> AddGroupedItemAsync(Ld2TestServer server, ConnectionHandle connection)
    {
        var definition = await server.CreateDefinitionAsync(connection, 0x2002, 0, ItemDataType.Ushort);
        // The group polls every 50 ms and is enabled at once, which is what turns the item into
        // data pushes.
        var group = (await server.Client.CreateItemGroupAsync(new ItemGroupCreateRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, IntervalMs = 50, IsEnabled = true })).Handle;
        var add = new AddItemsRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, HandleConnection = connection, ItemGroup = group };
        add.HandleDefinitions.Add(definition.HandleItemDefinition);
        return Assert.Single((await server.Client.AddItemsAsync(add)).Handles).HandleItem;
    }

    private static async Task WriteAsync(Ld2TestServer server, ItemHandle item, int value) =>
        await server.Client.WriteItemAsync(new ItemWriteRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, HandleItem = item, DataType = ItemDataType.Ushort, Value = new Value { NumberIntValue = value } });

    /// <summary>
    /// The stream must yield another message, and that message must hold exactly one value entry;
    /// both hold here because each group has one item.
    /// </summary>
    private static async Task<ItemDataChangeEntry> NextValuesAsync(AsyncServerStreamingCall<ItemDataChangeResponse> stream, CancellationToken token)
    {
        Assert.True(await stream.ResponseStream.MoveNext(token));
        return Assert.Single(stream.ResponseStream.Current.Values);
    }
}
