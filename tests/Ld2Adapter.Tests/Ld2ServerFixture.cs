using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lanrovel.AdapterProtocol.gRPC.Generated;
using Lanrovel.Adapters.Communication.Ld2;
using Lanrovel.Engineering;
using Lanrovel.Implementations.Communication;
using Microsoft.Win32;
using Xunit;

namespace Ld2Adapter.Tests
{
    /// <summary>
    /// The LD2 server program, built beside the tests, on a free port of 127.0.0.1 with a device file
    /// written here. The adapter finds it through the registry value set in Mono's registry (kept in
    /// this folder) and reaches it at its address setting; the server and each one the adapter starts
    /// take port and device file from the environment. The communication module registers an LD2
    /// adapter in the pool, as the programs' start-ups do.
    /// </summary>
    public sealed class Ld2ServerFixture : IDisposable
    {
        public const string Servo = "10.0.0.1.2.1:1001";
        public const string Controller = "10.0.0.1.3.1:1002";

        // 0x2000 is reached by code 0x3FFF; 0x2001:n holds one parameter of each type.
        private const string Devices = @"device 10.0.0.1.2.1:1001
param 0x1018 1 UInt32 0x1234
param 0x1018 2 UInt32 0x0950
param 0x1018 3 UInt32 0x00010002
param 0x2000 0 Int32 1234
param 0x2001 0 Byte 1
param 0x2001 1 SByte 1
param 0x2001 2 Int16 1
param 0x2001 3 UInt16 1
param 0x2001 4 Int32 1
param 0x2001 5 UInt32 1
param 0x2001 6 Int64 1
param 0x2001 7 UInt64 1
param 0x2001 8 Single 1
param 0x2001 9 Double 1
param 0x2001 10 Char A
param 0x2001 11 Boolean False
param 0x2001 12 String text
param 0x2001 13 DateTime 2024-01-01T00:00:00Z
param 0x2001 14 Byte[] 00
dir /param
file /param/readme.txt parameter set
device 10.0.0.1.3.1:1002
param 0x1018 1 UInt32 0x1234
param 0x1018 2 UInt32 0x0C00
param 0x1018 3 UInt32 0x00020000
";

        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Ld2Adapter" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly Process server;

        public Ld2ServerFixture()
        {
            File.WriteAllText(Path.Combine(folder, "Devices.txt"), Devices);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(folder, "registry"));
            SetServerPath(Program);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("Ld2Server__Port", Port.ToString(CultureInfo.InvariantCulture));
            Environment.SetEnvironmentVariable("Ld2Server__DeviceFile", Path.Combine(folder, "Devices.txt"));
            GrpcClient.ServerAddress = "127.0.0.1:" + Port;
            server = Process.Start(new ProcessStartInfo(Program) { UseShellExecute = false });
            Assert.True(WaitFor(IsListening), "The LD2 server did not start");
            SystemManager.Initialize(null).Add(new CommunicationModule(pool => pool.Register(new CommunicationAdapterLd2()))).InitializeModules();
        }

        /// <summary>The server program (its apphost, which runs under dotnet) of this build's configuration.</summary>
        public static string Program
        {
            get
            {
                var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                return Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "Lanrovel.Communication.Ld2.Server", "bin", output.Parent.Name, "net10.0", "Ld2.Server");
            }
        }

        public int Port { get; }

        public string Folder => folder;

        public void SetServerPath(string path)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Lanrovel\Ld2"))
            {
                key.SetValue("ExePath", path);
            }
        }

        public bool IsListening()
        {
            try
            {
                new TcpClient("127.0.0.1", Port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Asks the server to stop, as the adapter does, and waits until it has.</summary>
        public void Stop()
        {
            GrpcClient.Instance.CommunicationService.StopApplication(new StopApplicationRequest());
            WaitUntilStopped();
        }

        public void WaitUntilStopped() => Assert.True(WaitFor(() => !IsListening()), "The LD2 server did not stop");

        /// <summary>Stops the server where no channel is left open, and the one started here in any case.</summary>
        public void Dispose()
        {
            if (IsListening())
            {
                GrpcClient.Instance.CommunicationService.StopApplication(new StopApplicationRequest());
                WaitFor(() => !IsListening());
            }

            GrpcClient.Instance.ShutDown();
            if (!server.HasExited)
            {
                server.Kill();
            }

            Directory.Delete(folder, true);
        }

        private static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(10))
                {
                    return false;
                }

                Thread.Sleep(100);
            }

            return true;
        }
    }

    [CollectionDefinition(Name)]
    public class Ld2ServerCollection : ICollectionFixture<Ld2ServerFixture>
    {
        public const string Name = "LD2 server";
    }
}
