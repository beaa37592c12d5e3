using Lanrovel.AdapterProtocol.gRPC.Generated;
using Xunit;

namespace Ld2Server.Tests;

public class IdentificationTests
{
    [Fact]
    public async Task ScanIdentifiesEachDeviceByItsSetting()
    {
        await using var server = await Ld2TestServer.StartAsync();
        await server.OpenChannelAsync();

        var scan = await server.Client.ScanAsync(new ScanRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel });
        var bags = scan.Settings.ToDictionary(s => s.Bag["Address"].Value.StringValue, s => s.Bag);

        // The servo drive's setting matches through its final expression; its block sizes come from the
        // expressions over the transformed revision.
        var servo = bags["10.0.0.1.2.1:1001"];
        Assert.Equal("Servo drive", servo["DeviceType"].Value.StringValue);
        Assert.Equal((ItemDataType.Int, 512, 256), (servo["MaxReadBlockSize"].DataType, servo["MaxReadBlockSize"].Value.NumberIntValue, servo["MaxWriteBlockSize"].Value.NumberIntValue));
        Assert.Equal(ItemDataType.String, servo["DeviceType"].DataType);
        // The controller's product test gives Unknown: it matches at once, with the fixed block sizes.
        var controller = bags["10.0.0.1.3.1:1002"];
        Assert.Equal(("Controller", 1024), (controller["DeviceType"].Value.StringValue, controller["MaxReadBlockSize"].Value.NumberIntValue));
        // The coupler fails the vendor test of every setting.
        Assert.Equal(["Address"], bags["10.0.0.1.4.1:1003"].Keys);
    }
}
