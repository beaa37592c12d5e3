/*
 * Checks connection discovery and the connection lifecycle on an opened channel: which devices a
 * scan path lists, looking one up by address, opening and closing it, and removing it. A second
 * test shows that an address with no device still yields connection info, but that connection
 * refuses to open. Every request carries the same client id and channel handle from the test
 * server.
 */
using Lanrovel.AdapterProtocol.gRPC.Generated;
using Xunit;

namespace Ld2Server.Tests;

public class ConnectionTests
{
    [Fact]
    public async Task AvailableConnectionsAreTheIdentifiedDevicesAndOpenCloseRemove()
    {
        await using var server = await Ld2TestServer.StartAsync();
        var client = server.Client;
        await server.OpenChannelAsync();

        // The scan path "//" lists both devices in this order, and only the first one reports file
        // access.
        var available = await client.GetAvailableConnectionsAsync(new AvailableConnectionsRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, ScanPath = "//" });
        Assert.Equal(["10.0.0.1.2.1:1001", "10.0.0.1.3.1:1002"], available.Connections.Select(c => c.Id));
        Assert.Equal([true, false], available.Connections.Select(c => c.SupportsFileAccess));
        var servo = available.Connections[0].Handle;
        // A scan path naming the 10.0.0.1.3 prefix with a user/password suffix narrows the list to
        // that one device.
        var filtered = await client.GetAvailableConnectionsAsync(new AvailableConnectionsRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, ScanPath = "10.0.0.1.3/user/password" });
        Assert.Equal("10.0.0.1.3.1:1002", Assert.Single(filtered.Connections).Id);

        // Looking up the servo address with credentials appended gives the same handle as the
        // listed connection, so the suffix does not change which connection is found.
        var byAddress = await client.GetConnectionAsync(new GetConnectionRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, Address = Ld2TestServer.Servo + "/user/password" });
        Assert.Equal(servo.Value, byAddress.Info.Handle.Value);
        var open = new ConnectionOpenCloseRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, HandleConnection = servo, DoOpen = true };
        Assert.True((await client.OpenOrCloseConnectionAsync(open)).IsOpen);
        // The request object is reused with only DoOpen flipped, so open and close target the same
        // handle.
        open.DoOpen = false;
        Assert.False((await client.OpenOrCloseConnectionAsync(open)).IsOpen);

        await client.RemoveConnectionAsync(new RemoveConnectionRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, HandleConnection = servo });
        // After removal, a lookup of the same address gives a handle that differs from the removed
        // one.
        var again = await client.GetConnectionAsync(new GetConnectionRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, Address = Ld2TestServer.Servo });
        Assert.NotEqual(servo.Value, again.Info.Handle.Value);
    }

    [Fact]
    public async Task NoDeviceAtTheAddressDoesNotOpen()
    {
        await using var server = await Ld2TestServer.StartAsync();
        await server.OpenChannelAsync();
        // An address with no device still returns connection info without file access. Opening it
        // reports IsOpen false instead of throwing.
        var info = (await server.Client.GetConnectionAsync(new GetConnectionRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, Address = "10.9.9.9.1.1:1001" })).Info;
        Assert.False(info.SupportsFileAccess);
        var open = new ConnectionOpenCloseRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, HandleConnection = info.Handle, DoOpen = true };
        Assert.False((await server.Client.OpenOrCloseConnectionAsync(open)).IsOpen);
    }
}
