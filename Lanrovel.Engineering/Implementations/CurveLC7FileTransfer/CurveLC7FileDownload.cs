/*
 * Creates download transfers that write one curve file from disk to the device as /Curves.lc7.
 * GetCurveLC7FileDownloadTransfer makes the transfer for a device. The caller then sets its
 * start/stop options and the local file path through this service. Both setters cast the interface
 * back to the private Transfer, so only transfers made here may be passed in. The base class runs
 * Download, and only then is the whole file read.
 */
using System.IO;
using Lanrovel.Engineering.CurveLC7FileTransfer.Contracts.Model;
using Lanrovel.Engineering.CurveLC7FileTransfer.Contracts.Services;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Implementations.DataTransferManager;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.CurveLC7FileTransfer
{
    /// <summary>Downloads curve files: the file goes to the device's file /Curves.lc7.</summary>
    internal sealed class CurveLC7FileDownload : ICurveLC7FileDownload
    {
        public ICurveLC7FileDownloadTransfer GetCurveLC7FileDownloadTransfer(IDevice device)
        {
            // A null device gives no transfer rather than an exception.
            return device == null ? null : new Transfer(device);
        }

        public void SetStartStopOptions(ICurveLC7FileDownloadTransfer transfer, bool inhibitController, bool stopApplication, bool startApplication, bool enableController)
        {
            ((Transfer)transfer).SetStartStopOptions(inhibitController, stopApplication, startApplication, enableController);
        }

        public void SetValuesToDownload(ICurveLC7FileDownloadTransfer transfer, string curveFile)
        {
            ((Transfer)transfer).CurveFile = curveFile;
        }

        private sealed class Transfer : DeviceDownloadTransfer, ICurveLC7FileDownloadTransfer
        {
            public Transfer(IDevice device)
                : base(device)
            {
            }

            public string CurveFile { get; set; }

            /// <summary>
            /// Called by the base DeviceDownloadTransfer, which gets WriteFile's bool as the
            /// result. CurveFile must be set before this runs, because the file is read here in
            /// full and an unset path makes File.ReadAllBytes throw.
            /// </summary>
            protected override bool Download(ITransferMessageHandler messageHandler)
            {
                return this.WriteFile(messageHandler, "/Curves.lc7", File.ReadAllBytes(this.CurveFile));
            }
        }
    }
}
