/*
 * Drives one test server through ping, channel discovery, and the open, configure, query and close
 * steps of its single channel, checking each reply. The channel is opened before it is configured
 * or queried. After closing, a second state query shows that the state change has stuck.
 */
using Lanrovel.AdapterProtocol.gRPC.Generated;
using Lanrovel.Communication.Ld2.Server;
using Xunit;

namespace Ld2Server.Tests;

public class ChannelTests
{
    [Fact]
    public async Task PingChannelsAndChannelLifecycle()
    {
        await using var server = await Ld2TestServer.StartAsync();
        var client = server.Client;

        // A ping without a handle gets a fresh non-zero handle and has its version numbers echoed
        // back. A ping that carries handle 77 gets that same handle back.
        var first = await client.PingAsync(new PingRequest { ClientVersion = 2, ServerVersion = 3 });
        Assert.NotEqual(0, first.Handle);
        Assert.Equal((2, 3), (first.ClientVersion, first.ServerVersion));
        Assert.Equal(77, (await client.PingAsync(new PingRequest { Handle = 77 })).Handle);

        // Exactly one channel is expected. Its identification and display name match the Program
        // constants, and its handle matches the one the test server holds.
        var channel = Assert.Single((await client.GetAvailableChannelsAsync(new AvailableChannelsRequest())).Channels);
        Assert.Equal((Program.ChannelId, Program.ChannelName, server.Channel.Value), (channel.Identification, channel.DisplayName, channel.Handle.Value));

        Assert.Equal(ChannelStateType.Operational, (await server.OpenChannelAsync()).State.State);
        var configuration = new ConfigurationRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, DeviceAddress = Ld2TestServer.Servo };
        // The Timeout setting of 500 is sent as an Int entry. The reply is checked only for
        // returning the device address unchanged.
        configuration.Settings.Add("Timeout", new ConfigurationEntry { DataType = ItemDataType.Int, Value = new Value { NumberIntValue = 500 } });
        Assert.Equal(Ld2TestServer.Servo, (await client.ConfigureChannelAsync(configuration)).DeviceAddress);
        var stateRequest = new ChannelStateRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel };
        Assert.Equal(ChannelStateType.Operational, (await client.GetChannelStateAsync(stateRequest)).State.State);

        var closed = await client.CloseChannelAsync(new ChannelCloseRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel });
        Assert.Equal((ChannelStateType.Closed, server.Channel.Value), (closed.State.State, closed.HandleChannel.Value));
        // The same stateRequest is reused, so the query after closing reads the state of the
        // identical channel handle.
        Assert.Equal(ChannelStateType.Closed, (await client.GetChannelStateAsync(stateRequest)).State.State);
    }
}
