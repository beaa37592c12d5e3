/*
 * Reads drive logbooks through the logbook function extensions the add-in hands out. The tests
 * check which extension type each drive gets, the column headers and decoded row values, deletion
 * through the logbook strategy, and that a second read on the same extension reports nothing
 * twice. Both ReadLogbook helpers subscribe to LogbookEntriesReady before they start the read and
 * then block until it fires, so each test runs the asynchronous read as one synchronous step.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrovel.AddIn.Device8400.FunctionExtensions;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.ServiceDataUpload.Contracts.FunctionExtensions;
using Lanrovel.Engineering.ServiceDataUpload.Contracts.Model;
using Lanrovel.Engineering.ServiceDataUpload.Contracts.Strategies;
using Lanrovel.Model.Device;
using Xunit;

namespace Drive8400.Tests
{
    [Collection(nameof(Drives))]
    public sealed class LogbookTests
    {
        private readonly Drives drives;

        public LogbookTests(Drives drives)
        {
            this.drives = drives;
        }

        [Fact]
        public void TheLogbookIsReadThroughTheAddInDecodedAfterTheDescriptionAndDeleted()
        {
            IDevice highLine = this.drives.Server.Connect(Drives.A);
            IDevice baseLine = this.drives.Server.Connect(Drives.B);

            // The two drives get different extension types, and rows of the second type carry
            // seven values where the first carries thirteen.
            LogbookDataEventArgs read = ReadLogbook(highLine, typeof(LogbookFunctionExtension8400));
            LogbookDataEventArgs readBaseLine = ReadLogbook(baseLine, typeof(LogbookFunctionExtension8400Baseline));

            Assert.Equal(3, read.Items.Count);
            Assert.Equal(
                new[] { "No.", "Counter", "Type", "Subject", "Error", "Time stamp (h.m.s)", "Error number", "Source Analog 1", "Analog 1", "Source Digital 1", "Digital 1", "Source Digital 2", "Digital 2" },
                read.Logbook.Columns.Select(column => column.Header));
            Assert.Equal(new[] { "1", "1", "Quick stop", "Motor", "Motor overtemperature", "00001.02.05", "03.0010.00005", "Motor current", "50.00 %", "Brake released", "1", "Quick stop active", "0" }, read.Items[0].Values);
            Assert.Equal(new[] { "2", "2", "Trouble", "DC bus", "DC-bus undervoltage", "00002.00.00", "02.0020.00002", "DC-bus voltage", "-25.00 %", "Drive ready", "0", "Quick stop active", "1" }, read.Items[1].Values);
            // For entry number 2 this logbook shows counter 1, where the other drive shows counter
            // 2.
            Assert.Equal(new[] { "2", "1", "Trouble", "DC bus", "DC-bus undervoltage", "00001.00.00", "02.0020.00002" }, readBaseLine.Items[1].Values);
            Assert.Equal(2, readBaseLine.Items.Count);

            // Deletion goes through the logbook strategy rather than the extension, and a read
            // afterwards must give no items.
            Assert.True(SystemManager.GetService<IDeviceStrategyManager>().GetStrategy<ILogbookStrategy>(highLine).DeleteLogbook().ResultObject);
            Assert.Empty(ReadLogbook(highLine, typeof(LogbookFunctionExtension8400)).Items);
        }

        [Fact]
        public void SubjectsFrom980To987GiveTheBareIdUnknownErrorsGiveUnknownAndARepeatedEntryEndsTheRead()
        {
            LogbookDataEventArgs read = ReadLogbook(this.drives.Server.Connect(Drives.C), typeof(LogbookFunctionExtension8400));

            Assert.Equal(2, read.Items.Count);
            // Skipping the number and counter, this compares type, subject, error, time stamp and
            // error number, so the bare subject 7 and the Unknown error fall in the second and
            // third places.
            Assert.Equal(new[] { "Warning", "Unknown", "7", "00000.00.10", "05.0981.00007" }, read.Items[0].Values.Skip(2).Take(5));
            Assert.Equal(new[] { "Quick stop", "Unknown", "Unknown", "00000.00.20", "03.0099.00001", "Motor current", "0.00 %", "Not assigned", "0" }, read.Items[1].Values.Skip(2).Take(9));
        }

        [Fact]
        public void ReadingAgainOnTheSameExtensionGivesEachEntryOnce()
        {
            ILogbookFunctionExtension extension = SystemManager.FunctionStrategyManager.GetFunctionStrategy<ILogbookFunctionExtension>(this.drives.Server.Connect(Drives.C));
            // The first read fills the extension, and only the entries added by the second read
            // are counted.
            ReadLogbook(extension);
            int added = 0;
            // Interlocked keeps the sum correct should the event be raised on another thread.
            extension.LogbookEntriesAdded += (sender, e) => Interlocked.Add(ref added, e.Items.Count);

            ReadLogbook(extension);
            // Two is this drive's whole entry count, so the entries from the first read were not
            // reported again.
            Assert.Equal(2, added);
        }

        /// <summary>Reads the logbook through the function extension the add-in hands out for the device, until the read is complete.</summary>
        private static LogbookDataEventArgs ReadLogbook(IDevice device, Type extensionType)
        {
            ILogbookFunctionExtension extension = SystemManager.FunctionStrategyManager.GetFunctionStrategy<ILogbookFunctionExtension>(device);
            // Fails the test if the add-in hands out a different extension type for this device.
            Assert.IsType(extensionType, extension);
            return ReadLogbook(extension);
        }

        private static LogbookDataEventArgs ReadLogbook(ILogbookFunctionExtension extension)
        {
            // TrySetResult is used instead of SetResult because handlers from earlier calls on the
            // same extension stay subscribed, and a later Ready event must not throw.
            var ready = new TaskCompletionSource<LogbookDataEventArgs>();
            extension.LogbookEntriesReady += (sender, e) => ready.TrySetResult(e);
            // The handler is attached before the read starts, so a Ready event raised quickly is
            // not missed.
            extension.ReadLogbookEntries();
            // Fails after 30 seconds instead of blocking forever.
            Assert.True(ready.Task.Wait(TimeSpan.FromSeconds(30)));
            return ready.Task.Result;
        }
    }
}
