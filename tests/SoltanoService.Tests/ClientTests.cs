/*
 * Tests client registration and the service's lifetime watchdog. A registered client must call
 * ClientLifetime within its lifetime or it is removed, and from then on every call with its handle
 * fails with InvalidClient. The registered-client names are read through a cast to
 * SoltanoServerWcf, so these tests depend on TestService.Service being that type.
 */
using System;
using System.Threading;
using Soltano.Service.Contracts;
using Soltano.Service.Wcf;
using Xunit;

namespace SoltanoService.Tests
{
    public class ClientTests
    {
        private const uint InvalidClient = 0xDDE10001;
        private static readonly ISoltanoServiceInterface Service = TestService.Service;

        /// <summary>
        /// ClientLifetime is the keep-alive call, and here it also serves as a probe of whether a
        /// handle is still valid.
        /// </summary>
        private static ServerResult Ping(uint client) => Service.ClientLifetime(new ClientLifetimeRequest { HandleClient = client });

        [Fact]
        public void ClientRegistersKeepsAliveAndUnregisters()
        {
            var client = TestService.Register("client job");
            Assert.Contains("client job", ((SoltanoServerWcf)Service).RegisteredClients);
            Assert.True(Ping(client).Success);

            Assert.True(Service.UnregisterClient(new UnregisterClientRequest { HandleClient = client }).Success);
            Assert.Equal(InvalidClient, Ping(client).Error.ErrorCode);
            Assert.DoesNotContain("client job", ((SoltanoServerWcf)Service).RegisteredClients);
        }

        [Fact]
        public void WatchdogDropsTheClientThatStopsPinging()
        {
            // The second argument is the lifetime in ms. Silent never pings, so once 300 ms have
            // passed it is due for removal.
            var silent = TestService.Register("silent", 300);
            var pinging = TestService.Register("pinging", 1000);
            // a lifetime of 0: the service pings for the client itself, within the default of 2000 ms
            var simulated = TestService.Register("simulated", 0);

            // The 2500 ms loop outlasts both silent's 300 ms and the 2000 ms default. Pinging
            // every 100 ms keeps the pinging client well inside its 1000 ms.
            var end = DateTime.Now.AddMilliseconds(2500);
            while (DateTime.Now < end)
            {
                Assert.True(Ping(pinging).Success);
                Thread.Sleep(100);
            }

            Assert.Equal(InvalidClient, Ping(silent).Error.ErrorCode);
            Assert.Contains("lifetime violation, remove client", TestService.LogText());
            Assert.True(Ping(simulated).Success);
            Assert.True(Service.UnregisterClient(new UnregisterClientRequest { HandleClient = pinging }).Success);
            Assert.True(Service.UnregisterClient(new UnregisterClientRequest { HandleClient = simulated }).Success);
        }
    }
}
