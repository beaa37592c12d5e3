/*
 * Runs two device functions on drive A through the function strategies registered for it, and
 * reads their effect back with Drives.Read. Error reset must leave 1 in code 2 subcode 19. The
 * factory-settings transfer, built by the extension and run by the data transfer manager, must
 * leave 1 in code 2 subcode 1. The test waits on TransferMessages.Done before checking the process
 * and the code.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.DataTransferManager.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.FunctionStrategies;
using Lanrovel.Engineering.FactorySettings.Contracts.FunctionExtensions;
using Lanrovel.Model.Device;
using Xunit;

namespace Drive8400.Tests
{
    [Collection(nameof(Drives))]
    public sealed class DriveFunctionTests
    {
        private readonly Drives drives;

        public DriveFunctionTests(Drives drives)
        {
            this.drives = drives;
        }

        [Fact]
        public void TheErrorIsResetThroughCode2Subcode19()
        {
            IDevice device = this.drives.Server.Connect(Drives.A);
            var reset = SystemManager.FunctionStrategyManager.GetFunctionStrategy<IResetErrorFunctionStrategy>(device);

            // The reset is given the axis the same strategy reports for the device.
            Assert.True(reset.ResetError(device, reset.GetAxis(device)));

            Assert.Equal((byte)1, Drives.Read(device, 2, 19));
        }

        [Fact]
        public void TheFactorySettingsOptionsAreReadFromTheControlAndTheirCommandsWrittenByTheTransfer()
        {
            IDevice device = this.drives.Server.Connect(Drives.A);
            var factorySettings = SystemManager.FunctionStrategyManager.GetFunctionStrategy<IFactorySettingsFunctionExtension>(device);
            CheckedListBox options = factorySettings.GetResetOptionControl.Controls.OfType<CheckedListBox>().Single();
            // Only Load factory settings is checked by default, so only its command is
            // transferred.
            Assert.Equal(new[] { "Load factory settings" }, options.CheckedItems.Cast<object>().Select(option => option.ToString()));

            var dataTransferManager = SystemManager.GetService<IDataTransferManager>();
            ITransferProcess process = dataTransferManager.CreateTransferProcess();
            dataTransferManager.Add(process, factorySettings.GetFactorySettingsTransfer(device));
            var messages = new TransferMessages();
            // Start returns before the transfer ends, so the test waits on Done for at most 30 s.
            dataTransferManager.Start(process, messages);

            Assert.True(messages.Done.Wait(TimeSpan.FromSeconds(30)));
            Assert.True(process.Successful);
            Assert.Equal((byte)1, Drives.Read(device, 2, 1));
        }
    }
}
