/*
 * Walks one item group through its lifecycle: it is created disabled with a 2000 ms interval, then
 * enabled, given a new interval and a rebased restart time. An item is then assigned and
 * unassigned, and the group is closed. The assigned item handle comes from adding a ushort
 * definition on an opened connection.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Lanrovel.AdapterProtocol.gRPC.Generated;
using Xunit;

namespace Ld2Server.Tests;

public class ItemGroupTests
{
    [Fact]
    public async Task CreateEnableTimeRebaseAssignUnassignClose()
    {
        await using var server = await Ld2TestServer.StartAsync();
        var client = server.Client;
        var channel = server.Channel;
        const int id = Ld2TestServer.ClientId;
        var connection = await server.OpenConnectionAsync();
        var definition = await server.CreateDefinitionAsync(connection, 0x2002, 0, ItemDataType.Ushort);
        var add = new AddItemsRequest { Client = id, HandleChannel = channel, HandleConnection = connection };
        add.HandleDefinitions.Add(definition.HandleItemDefinition);
        var item = Assert.Single((await client.AddItemsAsync(add)).Handles).HandleItem;

        var created = await client.CreateItemGroupAsync(new ItemGroupCreateRequest { Client = id, HandleChannel = channel, IntervalMs = 2000, IsEnabled = false });
        Assert.True(created.Created);
        var group = created.Handle;
        await client.SetItemGroupEnableAsync(new ItemGroupEnableRequest { Client = id, HandleChannel = channel, Handle = group, IsEnabled = true });
        await client.SetItemGroupTimeAsync(new ItemGroupSetTimeRequest { Client = id, HandleChannel = channel, Handle = group, IntervalMs = 500 });
        // The restart time one second ahead comes back unchanged in the rebase reply.
        var restart = Timestamp.FromDateTime(DateTime.UtcNow.AddSeconds(1));
        Assert.Equal(restart, (await client.RebaseItemGroupAsync(new ItemGroupRebaseRequest { Client = id, HandleChannel = channel, Handle = group, Restart = restart })).Restart);

        var assign = new ItemGroupBulkAssignRequest { Client = id, HandleChannel = channel, Handle = group };
        assign.ItemHandles.Add(item);
        var assigned = await client.AssignToItemGroupAsync(assign);
        Assert.Equal((0, 1), (assigned.OldCount, assigned.NewCount));
        // Reusing the same request with RemoveAssignment set undoes the assignment, and the count
        // goes from 1 back to 0.
        assign.RemoveAssignment = true;
        var unassigned = await client.AssignToItemGroupAsync(assign);
        Assert.Equal((1, 0), (unassigned.OldCount, unassigned.NewCount));

        await client.CloseItemGroupAsync(new ItemGroupCloseRequest { Client = id, HandleChannel = channel, Handle = group });
        // After closing, the group handle is rejected with an RpcException rather than an empty
        // reply.
        await Assert.ThrowsAsync<RpcException>(async () => await client.AssignToItemGroupAsync(assign));
    }
}
