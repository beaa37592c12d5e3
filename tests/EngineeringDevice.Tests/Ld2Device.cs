/*
 * Runs the LD2 server as a child process and points the LD2 adapter at it. The constructor writes
 * the device file, records the server path in a per-run registry and picks a free loopback port.
 * It passes that port and the device file to the server through the environment, then waits until
 * the port accepts connections. Connect opens the adapter's channel on first use and has the
 * device manager create a device from a connection at an address. Dispose stops the server and
 * deletes the folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lanrovel.AdapterProtocol.gRPC.Generated;
using Lanrovel.Adapters.Communication.Ld2;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Model.Device;
using Microsoft.Win32;

namespace EngineeringDevice.Tests
{
    /// <summary>
    /// The LD2 server program, built beside the tests, on a free port of 127.0.0.1 with the device
    /// file a test gives; the LD2 adapter finds it through Mono's registry (kept in a folder of this
    /// run). <see cref="Connect"/> creates the device at an address as the tools do.
    /// </summary>
    public sealed class Ld2Device : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format gives each instance its own folder, holding both Devices.txt and
        /// the registry.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Ld2Device" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly Process server;
        private readonly int port;
        private IChannel channel;

        public Ld2Device(string devices)
        {
            File.WriteAllText(Path.Combine(this.folder, "Devices.txt"), devices);
            var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs five levels from the test output folder and reuses the name of its parent as
            // the configuration folder. For example, a base directory of
            // repo/tests/X/bin/Debug/net10.0 gives
            // repo/Lanrovel.Communication.Ld2.Server/bin/Debug/net10.0/Ld2.Server.
            string program = Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "Lanrovel.Communication.Ld2.Server", "bin", output.Parent.Name, "net10.0", "Ld2.Server");
            // This must be set before the Registry call below, so that the key lands in this run's
            // folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(this.folder, "registry"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Lanrovel\Ld2"))
            {
                key.SetValue("ExePath", program);
            }

            // Port 0 has the operating system choose a free port. The listener is stopped straight
            // away, so the server can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            this.port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The child process inherits these variables, because it is started afterwards without
            // shell execution.
            Environment.SetEnvironmentVariable("Ld2Server__Port", this.port.ToString(CultureInfo.InvariantCulture));
            Environment.SetEnvironmentVariable("Ld2Server__DeviceFile", Path.Combine(this.folder, "Devices.txt"));
            // The adapter's gRPC client is pointed at the same port the server was given.
            GrpcClient.ServerAddress = "127.0.0.1:" + this.port;
            this.server = Process.Start(new ProcessStartInfo(program) { UseShellExecute = false });
            var watch = Stopwatch.StartNew();
            // Polls every 100 ms for up to 10 seconds. On timeout the constructor returns without
            // an error, so a server that never came up shows only in later calls.
            while (!this.IsListening() && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>The device at the address, created online by the device manager.</summary>
        public IDevice Connect(string address)
        {
            var communication = SystemManager.GetService<ICommunication>();
            // The channel is found and opened only on the first Connect. Later calls, for any
            // address, reuse it.
            if (this.channel == null)
            {
                // First throws when no available channel has this name.
                this.channel = SystemManager.GetService<ICommunicationAdapterPool>().GetAvailableChannels().First(found => found.Name == "EASY ADS EtherCAT");
                communication.Open(this.channel);
            }

            // ResultObject is passed on without checking the connection result for an error.
            return SystemManager.GetService<IDeviceManager>().CreateDevice(communication.CreateConnection(this.channel, address).ResultObject);
        }

        public void Dispose()
        {
            // StopApplication is only sent while the server still accepts connections, but the
            // client is always shut down.
            if (this.IsListening())
            {
                GrpcClient.Instance.CommunicationService.StopApplication(new StopApplicationRequest());
            }

            GrpcClient.Instance.ShutDown();
            // Waits up to 10000 ms for the server to exit on its own before killing it.
            if (!this.server.WaitForExit(10000))
            {
                this.server.Kill();
            }

            // The recursive delete removes both the device file and the registry folder.
            Directory.Delete(this.folder, true);
        }

        private bool IsListening()
        {
            try
            {
                // Any successful connection counts as listening; a SocketException means nothing
                // accepts on the port.
                new TcpClient("127.0.0.1", this.port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
