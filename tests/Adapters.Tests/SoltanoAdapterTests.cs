using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Lanrovel.Adapters.Communication.SOLTANO;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Soltano.ErrorCodes;
using Soltano.Logger;
using Soltano.Service.Contracts;
using Soltano.Service.Wcf;
using Soltano.Service.Worker;
using SoltanoService.Tests;
using Xunit;

namespace Adapters.Tests
{
    /// <summary>
    /// The SOLTANO adapter talking to the service object in process, as Mono has no client of the
    /// service's named pipe; the service's test driver offers the device "dev1".
    /// </summary>
    public class SoltanoAdapterTests
    {
        private static readonly ISoltanoService Service = StartService();

        [Fact]
        public void AParameterOfADeviceIsWrittenAndReadThroughTheService()
        {
            var adapter = new CommunicationAdapterSoltano(Service);
            var channel = adapter.SearchAvailableChannels().Single(found => found.Id == TestDriver.DriverId);
            Assert.True(adapter.Open(channel).ResultObject);
            var connection = adapter.SearchAvailableConnections(channel).Single();
            Assert.Same(connection, adapter.CreateConnection(channel, "dev1").ResultObject);
            Assert.True(adapter.Open(connection).ResultObject);

            // code 0x1000 is the index 0x5FFF - 0x1000 of the device
            var definition = adapter.CreateItemDefinitionByCode(connection, 0x1000, 2, ItemDataType.Int, 0).ResultObject;
            Assert.True(adapter.Write(channel, definition, 42).ResultObject);
            Assert.Equal(42, adapter.Read(channel, definition).ResultObject);
            Assert.Equal(42, TestDriver.Values["pari20479s2d3"]);

            adapter.Close(connection);
            Assert.False(connection.IsOpen);
            adapter.Close(channel);
            Assert.False(channel.IsOpen);
            adapter.ShutDown();
        }

        [Fact]
        public void ItemsReportTheirValuesUnlessDataChangeIsSuspended()
        {
            var (adapter, channel, connection) = Connected();
            var definition = adapter.CreateItemDefinitionByIndex(connection, 0x5300, 0, ItemDataType.Int, 0).ResultObject;
            adapter.Write(channel, definition, 1);
            var values = new BlockingCollection<object>();
            adapter.OnDataChange += (sender, e) => e.Results.ToList().ForEach(result => values.Add(result.ResultObject));

            var item = adapter.AddItem(channel, definition).ResultObject;
            Assert.True(values.TryTake(out var first, 5000));
            Assert.Equal(1, first);

            adapter.SuspendDataChange();
            adapter.Write(channel, definition, 2);
            Thread.Sleep(1000);
            Assert.DoesNotContain(2, values);
            adapter.ResumeDataChange();
            Assert.True(SpinWait.SpinUntil(() => values.TryTake(out var value, 100) && value.Equals(2), 5000));
            Assert.False(adapter.RemoveItem(channel, item).HasError);
            adapter.ShutDown();
        }

        [Fact]
        public void FailuresOfTheServiceAndItsDriverComeAsErrors()
        {
            var (adapter, channel, connection) = Connected();
            var unknown = adapter.CreateConnection(channel, "dev2").ResultObject;
            Assert.True(adapter.Open(unknown).HasError);
            Assert.False(unknown.IsOpen);

            var neverWritten = adapter.CreateItemDefinitionByIndex(connection, 0x5400, 9, ItemDataType.Int, 0).ResultObject;
            var read = adapter.Read(channel, neverWritten);
            Assert.Equal(LanrovelErrorCodes.ErrParamInvalid, ((Error)read.ErrorObject).ErrorCode);
            Assert.True(adapter.CreateItemDefinitionByIndex(connection, 0x5400, 0, ItemDataType.DateTime, 0).HasError);
            adapter.ShutDown();
        }

        [Fact]
        public void AServiceThatCannotBeReachedOffersNoChannel()
        {
            // The named pipe's client: under Mono it cannot connect.
            Assert.Empty(new CommunicationAdapterSoltano().SearchAvailableChannels());
        }

        private static (CommunicationAdapterSoltano adapter, IChannel channel, IConnection connection) Connected()
        {
            var adapter = new CommunicationAdapterSoltano(Service);
            var channel = adapter.SearchAvailableChannels().Single(found => found.Id == TestDriver.DriverId);
            adapter.Open(channel);
            var connection = adapter.CreateConnection(channel, "dev1").ResultObject;
            adapter.Open(connection);
            return (adapter, channel, connection);
        }

        /// <summary>The service as its start makes it, its host open, under a ProgramData of its own.</summary>
        private static ISoltanoService StartService()
        {
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Path.GetTempPath(), "adapters-tests-" + Guid.NewGuid().ToString("N")));
            var log = new Logging("Adapters.Tests");
            var worker = new SoltanoServerWorker(log);
            var service = new SoltanoServerWcf(worker, log);
            worker.SetInterface(service);
            worker.OnStart();
            service.OnStart(string.Empty);
            return service;
        }
    }
}
