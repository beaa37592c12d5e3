using System.Net;
using Ld2Devices;
using Lanrovel.Communication.Ld2.Server.Services;
using Lanrovel.Communication.Ld2.Service;
using Lanrovel.Communication.Ld2.Service.Cache;
using Lanrovel.Communication.Ld2.Service.Contracts;
using Lanrovel.Communication.Ld2.Service.Contracts.Cache;
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill;
using Lanrovel.Logging;
using Lanrovel.Logging.Contracts;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Lanrovel.Communication.Ld2.Server;

/// <summary>
/// The LD2 server: 008's message service over gRPC (HTTP/2) on 127.0.0.1, with the "EASY ADS EtherCAT"
/// channel over the devices of the device file. Settings (appsettings.json, or --Ld2Server:Name=value):
/// Ld2Server:Port, Ld2Server:DeviceFile, Ld2Server:DeviceSettingsFile (paths relative to the program).
/// </summary>
public static class Program
{
    public const string ChannelId = "{EEC24E0F-4726-4215-8869-1C686AD3DEAE}";
    public const string ChannelName = "EASY ADS EtherCAT";

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var settings = builder.Configuration.GetSection("Ld2Server");
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, settings.GetValue<int>("Port"), l => l.Protocols = HttpProtocols.Http2));

        ILog log = new Log();
        var push = new PushMessages();
        var bus = DeviceBus.Load(Path.Combine(AppContext.BaseDirectory, settings["DeviceFile"]!));
        var deviceSettings = DeviceSetting.Load(Path.Combine(AppContext.BaseDirectory, settings["DeviceSettingsFile"]!));
        var channel = new ChannelCacheEntry(new ChannelInfo(ChannelId, ChannelName, new ChannelHandle(1)), bus, deviceSettings, push, log);

        builder.Services.AddGrpc();
        builder.Services.AddAutoMapper(typeof(MessageMappingProfile));
        builder.Services.AddSingleton(log)
            .AddSingleton<IPushMessages>(push)
            .AddSingleton<IChannelCache>(new ChannelCache([channel]))
            .AddSingleton<ClientHandleFactory>()
            .AddSingleton<MessageServiceState>()
            .AddSingleton<IStopApplication, StopApplication>()
            // One instance for all calls: the heartbeat state lives in its fields.
            .AddSingleton<MessageService>();

        var app = builder.Build();
        app.MapGrpcService<MessageService>();
        return app;
    }
}
