/*
 * Tests item definitions, and items created from them, on an opened connection. It covers reading
 * and writing by definition, adding an item, single and bulk reads and writes by item or by
 * definition, and removing both. Bulk replies report errors in each entry's Error field, so one
 * unknown handle does not fail the whole call. A single read of a removed definition throws an
 * RpcException instead. DeviceErrorsReachTheClient checks that device-side read and write failures
 * show up as per-entry error codes.
 */
using Grpc.Core;
using Lanrovel.AdapterProtocol.gRPC.Generated;
using Xunit;

namespace Ld2Server.Tests;

public class ItemTests
{
    /// <summary>
    /// The error code the tests expect in a per-entry response whose handle the server does not
    /// know.
    /// </summary>
    private const uint UnknownHandle = 0x100;

    [Fact]
    public async Task DefinitionsAndItemsReadAndWrite()
    {
        await using var server = await Ld2TestServer.StartAsync();
        var client = server.Client;
        var channel = server.Channel;
        const int id = Ld2TestServer.ClientId;
        var connection = await server.OpenConnectionAsync();

        // The major and minor address and the data type are passed in, and the reply echoes all
        // three.
        var speed = await server.CreateDefinitionAsync(connection, 0x2002, 0, ItemDataType.Ushort);
        Assert.Equal((0x2002, 0, ItemDataType.Ushort), (speed.Address.Major, speed.Address.Minor, speed.DataType));
        var vendor = await server.CreateDefinitionAsync(connection, 0x1018, 1, ItemDataType.Uint);
        var read = await client.ReadItemDefinitionAsync(new ItemDefinitionReadRequest { Client = id, HandleChannel = channel, HandleItem = speed.HandleItemDefinition });
        // The new definition reads 3000 with error 0.
        Assert.Equal((3000, 0u), (read.Value.NumberIntValue, read.Error));
        var vendorRead = await client.ReadItemDefinitionAsync(new ItemDefinitionReadRequest { Client = id, HandleChannel = channel, HandleItem = vendor.HandleItemDefinition });
        // A Uint definition returns its value in NumberLongValue rather than NumberIntValue.
        Assert.Equal(0x1234L, vendorRead.Value.NumberLongValue);

        await client.WriteItemDefinitionAsync(new ItemDefinitionWriteRequest { Client = id, HandleChannel = channel, HandleItem = speed.HandleItemDefinition, DataType = ItemDataType.Ushort, Value = new Value { NumberIntValue = 1500 } });
        var add = new AddItemsRequest { Client = id, HandleChannel = channel, HandleConnection = connection };
        add.HandleDefinitions.Add(speed.HandleItemDefinition);
        var item = Assert.Single((await client.AddItemsAsync(add)).Handles);
        // The added item reports 1500, the value just written through its definition.
        Assert.Equal((speed.HandleItemDefinition.Value, 1500), (item.HandleDefintion.Value, item.Value.NumberIntValue));

        await client.WriteItemAsync(new ItemWriteRequest { Client = id, HandleChannel = channel, HandleItem = item.HandleItem, DataType = ItemDataType.Ushort, Value = new Value { NumberIntValue = 1200 } });
        Assert.Equal(1200, (await client.ReadItemAsync(new ItemReadRequest { Client = id, HandleChannel = channel, HandleItem = item.HandleItem })).Value.NumberIntValue);

        var bulkWrite = new BulkWriteRequest { Client = id, HandleChannel = channel };
        bulkWrite.ItemRequests.Add(new ItemWriteRequest { HandleItem = item.HandleItem, DataType = ItemDataType.Ushort, Value = new Value { NumberIntValue = 900 } });
        // The bulk write reply lists the handle of the item that was written.
        Assert.Equal(item.HandleItem.Value, Assert.Single((await client.BulkWriteByItemAsync(bulkWrite)).ItemResponses).HandleItem.Value);
        var bulkRead = new BulkReadRequest { Client = id, HandleChannel = channel };
        bulkRead.ItemHandles.Add(item.HandleItem);
        // Handle 99 was never issued, so its entry carries UnknownHandle, while the real item
        // reads the 900 from the bulk write.
        bulkRead.ItemHandles.Add(new ItemHandle { Value = 99 });
        var byItem = (await client.BulkReadByItemAsync(bulkRead)).ItemResponses;
        Assert.Equal((900, 0u), (byItem[0].Value.NumberIntValue, byItem[0].Error));
        Assert.Equal((99, UnknownHandle), (byItem[1].HandleItem.Value, byItem[1].Error));

        // By definition: read in the requested order, an unknown handle gives its error.
        var unknown = new ItemDefinitionHandle { Value = 99 };
        var bulkDefinitionRead = new BulkReadDefinitionRequest { Client = id, HandleChannel = channel };
        // The reply keeps the order vendor, unknown, speed, and the unknown entry echoes 99 as its
        // handle.
        bulkDefinitionRead.ItemHandles.AddRange([vendor.HandleItemDefinition, unknown, speed.HandleItemDefinition]);
        var byDefinition = (await client.BulkReadByDefinitionAsync(bulkDefinitionRead)).ItemResponses;
        Assert.Equal([vendor.HandleItemDefinition.Value, 99, speed.HandleItemDefinition.Value], byDefinition.Select(r => r.HandleItem.Value));
        Assert.Equal([0u, UnknownHandle, 0u], byDefinition.Select(r => r.Error));
        var bulkDefinitionWrite = new BulkWriteDefinitionRequest { Client = id, HandleChannel = channel };
        bulkDefinitionWrite.ItemRequests.Add(new ItemDefinitionWriteRequest { HandleItem = speed.HandleItemDefinition, DataType = ItemDataType.Ushort, Value = new Value { NumberIntValue = 700 } });
        Assert.Equal(0u, Assert.Single((await client.BulkWriteByDefinitionAsync(bulkDefinitionWrite)).ItemResponses).Error);
        // With an unknown handle in the batch, every entry reports UnknownHandle. This includes
        // the speed entry that succeeded on its own just before.
        bulkDefinitionWrite.ItemRequests.Add(new ItemDefinitionWriteRequest { HandleItem = unknown, DataType = ItemDataType.Ushort, Value = new Value { NumberIntValue = 1 } });
        Assert.All((await client.BulkWriteByDefinitionAsync(bulkDefinitionWrite)).ItemResponses, r => Assert.Equal(UnknownHandle, r.Error));

        var removeItems = new RemoveItemsRequest { Client = id, HandleChannel = channel, HandleConnection = connection };
        removeItems.ItemHandles.Add(item.HandleItem);
        await client.RemoveItemsAsync(removeItems);
        // After RemoveItems the item handle reads as unknown. The definition is removed
        // separately, after which a single read throws instead of returning an error code.
        Assert.Equal(UnknownHandle, (await client.BulkReadByItemAsync(bulkRead)).ItemResponses[0].Error);
        var removeDefinitions = new RemoveItemDefinitionRequest { Client = id, HandleChannel = channel, HandleConnection = connection };
        removeDefinitions.HandleDefinitions.Add(speed.HandleItemDefinition);
        await client.RemoveItemDefinitionsAsync(removeDefinitions);
        await Assert.ThrowsAsync<RpcException>(async () => await client.ReadItemDefinitionAsync(new ItemDefinitionReadRequest { Client = id, HandleChannel = channel, HandleItem = speed.HandleItemDefinition }));
    }

    [Fact]
    public async Task DeviceErrorsReachTheClient()
    {
        await using var server = await Ld2TestServer.StartAsync();
        var connection = await server.OpenConnectionAsync();
        // Both definitions are created without error; the failures appear only when they are read
        // or written.
        var missing = await server.CreateDefinitionAsync(connection, 0x3000, 0, ItemDataType.Int);
        var name = await server.CreateDefinitionAsync(connection, 0x1008, 0, ItemDataType.Int);
        var request = new BulkReadDefinitionRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel };
        request.ItemHandles.AddRange([missing.HandleItemDefinition, name.HandleItemDefinition]);

        // A parameter the device lacks, and a value that is not of the definition's type.
        Assert.Equal([1u, 2u], (await server.Client.BulkReadByDefinitionAsync(request)).ItemResponses.Select(r => r.Error));
        var write = new BulkWriteDefinitionRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel };
        write.ItemRequests.Add(new ItemDefinitionWriteRequest { HandleItem = missing.HandleItemDefinition, DataType = ItemDataType.Int, Value = new Value { NumberIntValue = 1 } });
        // Writing to the absent parameter gives the same code 1 as reading it.
        Assert.Equal(1u, Assert.Single((await server.Client.BulkWriteByDefinitionAsync(write)).ItemResponses).Error);
    }
}
