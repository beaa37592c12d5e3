/*
 * Writes the chosen files to the device in order, program first. A null or empty path skips its
 * file, and a failed program write keeps the curve data from being written. Each file is read
 * whole from disk when the transfer runs, not when its path is set.
 */
using System.IO;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.ProgramBinFileTransfer.Contracts.Model;
using Lanrovel.Implementations.DataTransferManager;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.ProgramBinFileTransfer
{
    /// <summary>Writes the program to the device's file /Program.bin and the curve data to /Curves.lc9.</summary>
    internal sealed class ProgramBinFileDownloadTransfer : DeviceDownloadTransfer, IProgramBinFileDownloadTransfer
    {
        public ProgramBinFileDownloadTransfer(IDevice device)
            : base(device)
        {
        }

        public string BinFile { get; set; }

        public string CurveFile { get; set; }

        protected override bool Download(ITransferMessageHandler messageHandler)
        {
            return (string.IsNullOrEmpty(this.BinFile) || this.WriteFile(messageHandler, "/Program.bin", File.ReadAllBytes(this.BinFile)))
                && (string.IsNullOrEmpty(this.CurveFile) || this.WriteFile(messageHandler, "/Curves.lc9", File.ReadAllBytes(this.CurveFile)));
        }
    }
}
