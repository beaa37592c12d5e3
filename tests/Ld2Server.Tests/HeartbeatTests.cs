/*
 * Tests the heartbeat exchange: the server streams numbered beats, and each client confirms a beat
 * by echoing its message through ConfirmAlive. When beats go unconfirmed, the server stops itself
 * through the host's ApplicationStopping token. The tests watch for that stop through a
 * TaskCompletionSource registered on the token. A further test checks that StopApplication does
 * nothing while a client still holds items.
 */
using Lanrovel.AdapterProtocol.gRPC.Generated;
using Xunit;

namespace Ld2Server.Tests;

public class HeartbeatTests
{
    [Fact]
    public async Task BeatsWhileConfirmedAndStopsTheServerWithoutConfirmation()
    {
        await using var server = await Ld2TestServer.StartAsync();
        var stopping = new TaskCompletionSource();
        server.App.Lifetime.ApplicationStopping.Register(() => stopping.TrySetResult());
        using var beats = server.Client.HeartbeatStream(new HeartbeatRequest());

        // Beats are numbered from 1, and each one is confirmed by echoing its message unchanged.
        for (var beat = 1; beat <= 3; beat++)
        {
            Assert.True(await beats.ResponseStream.MoveNext(CancellationToken.None));
            Assert.Equal($"Heartbeat:{beat}", beats.ResponseStream.Current.Message);
            await server.Client.ConfirmAliveAsync(new ConfirmAliveRequest { Message = beats.ResponseStream.Current.Message });
        }
        // A fourth beat still arrives. The stop has not fired, because every earlier beat was
        // confirmed.
        Assert.True(await beats.ResponseStream.MoveNext(CancellationToken.None));
        Assert.False(stopping.Task.IsCompleted);

        // Unconfirmed, the server waits three times 5 s and then stops itself.
        await stopping.Task.WaitAsync(TimeSpan.FromSeconds(25));
    }

    [Fact]
    public async Task ASecondClientIsStillServedAfterTheFirstClientsHeartbeatStreamEnded()
    {
        await using var server = await Ld2TestServer.StartAsync();
        var stopping = new TaskCompletionSource();
        server.App.Lifetime.ApplicationStopping.Register(() => stopping.TrySetResult());
        // first has no using block because it is disposed by hand midway, ending its stream while
        // the second client carries on.
        var first = server.Client.HeartbeatStream(new HeartbeatRequest());
        Assert.True(await first.ResponseStream.MoveNext(CancellationToken.None));
        using var second = server.Client.HeartbeatStream(new HeartbeatRequest());
        // MoveNext on the second stream is started but not awaited, so the loop can poll whether
        // the server has begun beating to it.
        var secondBeats = second.ResponseStream.MoveNext(CancellationToken.None);
        // The first client answers until the server beats to the second one too, then ends.
        for (var beat = 0; beat < 50; beat++)
        {
            // Each pass confirms the first client's current beat and waits 100 ms. The loop leaves
            // as soon as the second stream has a beat, after at most 50 passes.
            await server.Client.ConfirmAliveAsync(new ConfirmAliveRequest { Message = first.ResponseStream.Current.Message });
            await Task.Delay(100);
            if (secondBeats.IsCompleted) break;
            Assert.True(await first.ResponseStream.MoveNext(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10)));
        }
        Assert.True(await secondBeats.WaitAsync(TimeSpan.FromSeconds(10)));
        // The connection is opened before the first stream ends, so the read at the end shows the
        // server still serves requests on it.
        var connection = await server.OpenConnectionAsync();
        first.Dispose();

        // The second client answers a beat a second for longer than three unanswered 5 s retries take.
        for (var beat = 0; beat < 18; beat++)
        {
            // 18 confirmations about a second apart take over 18 s, longer than the 15 s of three
            // unanswered 5 s retries. If the server were still waiting on the first client, it
            // would have stopped by then.
            await server.Client.ConfirmAliveAsync(new ConfirmAliveRequest { Message = second.ResponseStream.Current.Message });
            await Task.Delay(1000);
            Assert.True(await second.ResponseStream.MoveNext(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10)));
        }
        Assert.False(stopping.Task.IsCompleted);
        // Reading the definition at 0x1008 as a string must return "Servo drive", which shows the
        // server is still answering.
        var name = await server.CreateDefinitionAsync(connection, 0x1008, 0, ItemDataType.String);
        var read = await server.Client.ReadItemDefinitionAsync(new ItemDefinitionReadRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, HandleItem = name.HandleItemDefinition });
        Assert.Equal("Servo drive", read.Value.StringValue);
    }

    [Fact]
    public async Task StopApplicationStopsOnlyWhenNoClientHoldsItems()
    {
        await using var server = await Ld2TestServer.StartAsync();
        var connection = await server.OpenConnectionAsync();
        await server.CreateDefinitionAsync(connection, 0x2002, 0, ItemDataType.Ushort);

        // The first stop request is ignored while the channel holds the definition created above.
        // After the channel is closed, the second request triggers ApplicationStopping.
        await server.Client.StopApplicationAsync(new StopApplicationRequest());
        Assert.False(server.App.Lifetime.ApplicationStopping.IsCancellationRequested);
        await server.Client.CloseChannelAsync(new ChannelCloseRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel });
        await server.Client.StopApplicationAsync(new StopApplicationRequest());
        Assert.True(server.App.Lifetime.ApplicationStopping.IsCancellationRequested);
    }
}
