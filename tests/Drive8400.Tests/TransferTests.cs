/*
 * Runs the all-data download and upload transfers and the device-application upload transfer
 * directly, with a TransferMessages collector recording progress, errors, messages and finish
 * notices. The tests check the values moved, the order of the progress reports, the behaviour when
 * a transfer is aborted, and the failure and message texts on drives that cannot deliver
 * everything. Run executes one transfer and insists that exactly one finish notice arrives,
 * whatever the transfer's end state.
 */
using System.Linq;
using System.Text;
using Lanrovel.Engineering;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies.Transfers;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Model.Device;
using Xunit;

namespace Drive8400.Tests
{
    [Collection(nameof(Drives))]
    public sealed class TransferTests
    {
        /// <summary>
        /// Code 11 is written offline, then read back from the online drive and from the uploaded
        /// copy.
        /// </summary>
        private static readonly CodeId ReferenceSpeed = new CodeId(11);
        private readonly Drives drives;

        public TransferTests(Drives drives)
        {
            this.drives = drives;
        }

        [Fact]
        public void AllDataIsDownloadedAndUploadedAndTheDeviceApplicationUploadedWithProgress()
        {
            IDevice online = this.drives.Server.Connect(Drives.A);
            IDevice offline = SystemManager.GetService<IDeviceManager>().CreateDevice("E84AFGHC4001");
            // Set to 2500 on the offline device only, so the online value seen afterwards comes
            // from the download.
            Drives.Parameters.Write(Drives.Parameters.CreateParameterValue(Drives.Parameters.GetParameter(offline, ReferenceSpeed), 2500));

            var download = new DownloadAllDataTransfer(offline, online);
            Assert.Equal(100, Run(download).Progress.Last());
            // The upload copies the online drive into a second new offline device.
            var upload = new UploadAllDataTransfer(online, SystemManager.GetService<IDeviceManager>().CreateDevice("E84AFGHC4001"));
            Run(upload);
            var application = new DeviceApplicationUploadTransfer(online);
            TransferMessages messages = Run(application);

            Assert.Equal((ushort)2500, Drives.Read(online, 11));
            Assert.Equal((ushort)2500, upload.TargetParameterValues.Single(value => value.Parameter.Id == ReferenceSpeed).Value);
            Assert.Equal("safety parameters", Encoding.UTF8.GetString(upload.TargetSafetyData.ParameterSet));
            Assert.Equal((ushort)5, application.ParameterValues.Single(value => value.Parameter.Id == new CodeId(443)).Value);
            Assert.Equal("secret", Encoding.UTF8.GetString(application.SafetyData.DownloadPassword));
            Assert.All(new ITransfer[] { download, upload, application }, transfer => Assert.Equal(TransferState.Succeeded, transfer.State));
            // Comparing the progress with its sorted sequence shows that the reported percentages
            // never go down.
            Assert.Equal(messages.Progress.OrderBy(percent => percent), messages.Progress);
            // At least one value lies strictly between 5 and 70, so progress is reported along the
            // way and not only at the start and the end.
            Assert.Contains(messages.Progress, percent => percent > 5 && percent < 70);
            Assert.Equal(100, messages.Progress.Last());
            // Exactly one error is reported, and it mentions C15001, yet the transfer still ends
            // Succeeded.
            Assert.Contains("C15001", Assert.Single(messages.Errors));
        }

        [Fact]
        public void AnAbortedTransferEndsAbortedAndStillReportsItsEnd()
        {
            var upload = new UploadAllDataTransfer(this.drives.Server.Connect(Drives.A), null);
            // The callback aborts the transfer on its first progress report, which carries 5.
            var messages = new TransferMessages((transfer, current) => transfer.Abort());

            upload.Execute(messages);

            Assert.Equal(TransferState.Aborted, upload.State);
            // Only that first report arrives, yet the aborted transfer still sends its single
            // finish notice and reports no error.
            Assert.Equal(new[] { 5 }, messages.Progress);
            Assert.Equal(1, messages.Finished);
            Assert.Empty(messages.Errors);
        }

        [Fact]
        public void ADeviceApplicationUploadFailsOnAProtectedDriveAndOnAParameterItCannotReadAndGoesOnWithoutSafetyFiles()
        {
            var protectedDrive = new DeviceApplicationUploadTransfer(this.drives.Server.Connect(Drives.D));
            var lacking = new DeviceApplicationUploadTransfer(this.drives.Server.Connect(Drives.B));
            var withoutSafety = new DeviceApplicationUploadTransfer(this.drives.Server.Connect(Drives.C));

            Assert.Equal("The device is protected by a password.", Assert.Single(Run(protectedDrive).Errors));
            // The last error is checked because this drive may report others before it.
            Assert.Equal("The parameter set could not be read completely from the device.", Run(lacking).Errors.Last());
            // A missing safety set is only a message: the transfer succeeds and SafetyData stays
            // null.
            Assert.Equal("The device holds no safety data.", Assert.Single(Run(withoutSafety).Messages));
            Assert.Equal(new[] { TransferState.Failed, TransferState.Failed, TransferState.Succeeded }, new[] { protectedDrive.State, lacking.State, withoutSafety.State });
            Assert.Null(withoutSafety.SafetyData);
        }

        private static TransferMessages Run(ITransfer transfer)
        {
            var messages = new TransferMessages();
            transfer.Execute(messages);
            // Every transfer must report finishing exactly once, whether it succeeds, fails or is
            // aborted.
            Assert.Equal(1, messages.Finished);
            return messages;
        }
    }
}
