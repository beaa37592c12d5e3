/*
 * Exercises the TCP and UDP transport classes against real loopback sockets that the test drives
 * itself, checking framing, timeouts and how each sender is kept apart. The TCP tests start a
 * TcpListener first so ProtocolTcpIp.Connect has a peer, and they accept that peer only after
 * Connect succeeds. In the UDP test, Receive and Listen block until their timeout. For that reason
 * the peer sends from a background task while those calls are running.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Soltano.ErrorCodes;
using Soltano.Logger.Contracts;
using Soltano.Protocol.TcpIp;
using Soltano.Protocol.UdpIp;
using Xunit;

namespace Soltano.Tests
{
    public class TransportTests
    {
        /// <summary>
        /// Port 0 makes the OS pick a free port on each bind, so tests don't clash over fixed
        /// ports. The real port is read back from the bound socket.
        /// </summary>
        private static readonly IPEndPoint AnyPort = new IPEndPoint(IPAddress.Loopback, 0);

        [Fact]
        public void Tcp_SendsAFrameAndReceivesTheAnswer_AndTimesOutWithoutOne()
        {
            var listener = new TcpListener(AnyPort);
            listener.Start();
            // Connect needs the listener's real port, which is known only after Start.
            var tcp = new ProtocolTcpIp(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, null, new Dictionary<string, string>(), TestLog.Log, LogCat.None);
            Assert.True(tcp.Connect(2000).Success);
            using (var device = listener.AcceptTcpClient())
            {
                var stream = device.GetStream();
                Assert.Equal(3u, tcp.TransmitFrame(new byte[] { 1, 2, 3 }, 1000).Size);
                var request = new byte[3];
                // A TCP read may return fewer bytes than asked for, so the loop adds up each
                // partial count until all three bytes are in.
                for (var got = 0; got < 3; got += stream.Read(request, got, 3 - got)) { }
                Assert.Equal(new byte[] { 1, 2, 3 }, request);

                stream.Write(new byte[] { 4, 5 }, 0, 2);
                var answer = tcp.ReceiveFrame(16, 2000);
                // Data may be longer than the answer, so only its first Size bytes are compared.
                Assert.Equal(new byte[] { 4, 5 }, answer.Data.Take(answer.Size));
                // With nothing more on the stream, a 200 ms receive fails with both communication
                // fault flags set.
                Assert.Equal(LanrovelError.FaultCommLost | LanrovelError.FaultCommunication, tcp.ReceiveFrame(16, 200).ErrorCode);

                // an empty frame is refused, not reported as sent
                var empty = tcp.TransmitFrame(new byte[0], 1000);
                Assert.True(empty.Failed);
                Assert.Equal(0xDDE1100Au, empty.ErrorCode);
            }
            tcp.Disconnect();
            listener.Stop();
        }

        [Fact]
        public void Tcp_AnAnswerArrivingAfterATimeout_IsReceivedByTheNextReceive()
        {
            var listener = new TcpListener(AnyPort);
            listener.Start();
            var tcp = new ProtocolTcpIp(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, null, new Dictionary<string, string>(), TestLog.Log, LogCat.None);
            Assert.True(tcp.Connect(2000).Success);
            using (var device = listener.AcceptTcpClient())
            {
                // The first receive times out with nothing sent. The answer written afterwards
                // must not be lost, and the next ReceiveFrame must pick it up whole.
                Assert.True(tcp.ReceiveFrame(16, 200).Failed);
                device.GetStream().Write(new byte[] { 6, 7 }, 0, 2);
                var answer = tcp.ReceiveFrame(16, 2000);
                Assert.True(answer.Success);
                Assert.Equal(new byte[] { 6, 7 }, answer.Data.Take(answer.Size));
            }
            tcp.Disconnect();
            listener.Stop();
        }

        [Fact]
        public async Task Udp_TransmitsReceivesAndListensToSeveralSenders()
        {
            var udp = new ProtocolUdpIp(null, null, TestLog.Log, LogCat.None);
            using (var device = new UdpClient(AnyPort))
            using (var other = new UdpClient(AnyPort))
            {
                var deviceEp = (IPEndPoint)device.Client.LocalEndPoint;
                device.Client.ReceiveTimeout = 2000;
                // Transmit sends from a system-chosen loopback port. The device's 2000 ms
                // ReceiveTimeout keeps Receive from blocking forever if the datagram never comes.
                Assert.True(udp.Transmit(AnyPort, deviceEp, new byte[] { 1, 2 }, 1000).Success);
                var from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal(new byte[] { 1, 2 }, device.Receive(ref from));

                // the device answers until the receive has bound its socket and got the answer
                var local = new IPEndPoint(IPAddress.Loopback, FreeUdpPort());
                var done = new CancellationTokenSource();
                var answering = Task.Run(() =>
                {
                    while (!done.IsCancellationRequested)
                    {
                        device.Send(new byte[] { 3 }, 1, local);
                        Thread.Sleep(50);
                    }
                });
                // Receive binds local itself and waits up to 2000 ms. ReceivedFrom must come back
                // as the device's actual endpoint.
                var reply = udp.Receive(deviceEp, local, 2000);
                // Cancelling before the await stops the resend loop, so the task ends before the
                // device socket is used again.
                done.Cancel();
                await answering;
                Assert.Equal(new byte[] { 3 }, reply.RxData);
                Assert.Equal(deviceEp, reply.ReceivedFrom);

                // a sender answering twice keeps its last datagram and loses no other sender's
                var listenEp = new IPEndPoint(IPAddress.Loopback, FreeUdpPort());
                var sending = Task.Run(() =>
                {
                    // The 300 ms delay gives Listen time to bind listenEp before anything is sent.
                    Thread.Sleep(300);
                    device.Send(new byte[] { 4 }, 1, listenEp);
                    device.Send(new byte[] { 5 }, 1, listenEp);
                    Thread.Sleep(100);
                    other.Send(new byte[] { 6 }, 1, listenEp);
                });
                // Listen gathers datagrams for 1000 ms into a map keyed by sender endpoint, and a
                // later datagram from the same sender replaces the earlier one. Here the device
                // sends 4 then 5, and other sends 6, which leaves two entries: 5 and 6.
                var heard = udp.Listen(new IPEndPoint(IPAddress.Any, 0), listenEp, 1000).ListenResult;
                await sending;
                Assert.Equal(2, heard.Count);
                Assert.Equal(new byte[] { 5 }, heard[deviceEp]);
                Assert.Equal(new byte[] { 6 }, heard[(IPEndPoint)other.Client.LocalEndPoint]);
            }
        }

        /// <summary>
        /// Binds a port-0 socket to learn a free port, then releases it on dispose, so the port can
        /// be taken again before the caller binds it.
        /// </summary>
        private static int FreeUdpPort()
        {
            using (var probe = new UdpClient(AnyPort))
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }
    }
}
