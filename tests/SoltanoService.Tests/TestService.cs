using System;
using System.IO;
using System.Threading;
using Soltano.Logger;
using Soltano.Service.Contracts;
using Soltano.Service.Wcf;
using Soltano.Service.Worker;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoltanoService.Tests
{
    /// <summary>
    /// The service as the start joins it, its host open, under a temporary ProgramData whose
    /// Soltano.Service.xml sets a small reply size and a deadband of 10 %. WCF dispatches one call
    /// at a time on this one object, so the tests run one after another.
    /// </summary>
    internal static class TestService
    {
        internal const uint DeadBandPerMill = 100;
        internal const int MaxReceiveSize = 4096;
        internal static readonly string ProgramData = Path.Combine(Path.GetTempPath(), "soltano-service-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly Logging Log;
        internal static readonly ISoltanoServiceInterface Service;

        static TestService()
        {
            Environment.SetEnvironmentVariable("ProgramData", ProgramData);
            var config = Path.Combine(ProgramData, "LCommunication", "Communication", "Soltano");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "Soltano.Service.xml"), $"<Soltano><Config MaxReceiveSize=\"{MaxReceiveSize}\" DeadBandPerMill=\"{DeadBandPerMill}\" /></Soltano>");
            Log = new Logging("SoltanoService.Tests");
            var worker = new SoltanoServerWorker(Log);
            var service = new SoltanoServerWcf(worker, Log);
            worker.SetInterface(service);
            worker.OnStart();
            service.OnStart("");
            Service = service;
        }

        internal static uint Register(string clientId, uint timeoutLifetime = 60000)
        {
            var result = Service.RegisterClient(new RegisterClientRequest { ClientId = clientId, TimeoutLifetime = timeoutLifetime });
            Assert.True(result.Success);
            return result.Handle;
        }

        internal static uint OpenChannel(uint client, string driverId)
        {
            var result = Service.OpenChannel(new OpenChannelRequest { HandleClient = client, IdDriver = driverId });
            Assert.True(result.Success, $"open channel {driverId}: {result.Error.ErrorCode:X}");
            return result.Handle;
        }

        internal static uint OpenConnection(uint client, uint channel, string connection)
        {
            var result = Service.OpenConnection(new OpenConnectionRequest { HandleClient = client, HandleChannel = channel, IdConnection = connection });
            Assert.True(result.Success, $"open connection {connection}: {result.Error.ErrorCode:X}");
            return result.Handle;
        }

        /// <summary> the log's text so far, read while the service goes on writing </summary>
        internal static string LogText()
        {
            using (var stream = new FileStream(Log.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary> waits up to timeoutMs for condition </summary>
        internal static bool Eventually(Func<bool> condition, int timeoutMs = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
