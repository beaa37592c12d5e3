// Stand-in for the TCP side of a Lanrovel drive controller (GCI on port 9410): serves one
// GciDevice to every client on 127.0.0.1 or a given address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GciDevice
{
    /// <summary> Accepts GCI clients and answers each request frame with the device's response. </summary>
    public class GciTcpServer : IDisposable
    {
        public const int DefaultPort = 9410;
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        /// <summary> listens on address:port (port 0: any free port, see Port) </summary>
        public GciTcpServer(GciDevice device, int port = DefaultPort, IPAddress address = null)
        {
            Device = device;
            _listener = new TcpListener(address ?? IPAddress.Loopback, port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public GciDevice Device { get; }
        public int Port { get; }

        /// <summary> a device from parameterFile on 127.0.0.1:port </summary>
        public static GciTcpServer Start(string parameterFile, int port = DefaultPort) => new GciTcpServer(new GciDevice(parameterFile), port);

        /// <summary> stops listening and drops every client, as a device that is switched off </summary>
        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
                _clients.ForEach(client => client.Close());
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    lock (_clients)
                        _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // listener stopped
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var header = new byte[8];
                while (ReadAll(stream, header, 0, 8))
                {
                    var request = new byte[8 + BitConverter.ToInt32(header, 4)];
                    header.CopyTo(request, 0);
                    if (!ReadAll(stream, request, 8, request.Length - 8))
                        break;
                    var response = Device.Answer(request);
                    if (response != null)
                        stream.Write(response, 0, response.Length);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            client.Close();
        }

        private static bool ReadAll(Stream stream, byte[] buffer, int offset, int count)
        {
            for (int read; count > 0; offset += read, count -= read)
            {
                read = stream.Read(buffer, offset, count);
                if (read == 0)
                    return false;
            }
            return true;
        }
    }
}
