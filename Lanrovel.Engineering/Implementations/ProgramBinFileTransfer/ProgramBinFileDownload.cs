/*
 * Makes program download transfers and reads from a device's description which program features
 * the device has. Transfers are made here, and their options and file paths are set through
 * methods that cast them back to ProgramBinFileDownloadTransfer. Both feature checks test one bit
 * of the same number, which Features reads from the description on every call.
 */
using System;
using System.Globalization;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.ProgramBinFileTransfer.Contracts.Model;
using Lanrovel.Engineering.ProgramBinFileTransfer.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.ProgramBinFileTransfer
{
    /// <summary>
    /// Downloads programs and curve data. A device type states its features in the description's pattern
    /// of object 0x2012:15 (hexadecimal): bit 2 curve data support, bit 3 a second flash for the curve data.
    /// </summary>
    internal sealed class ProgramBinFileDownload : IProgramBinFileDownload
    {
        private const int CurveDataSupport = 0x0004;
        private const int SecondFlash = 0x0008;

        public IProgramBinFileDownloadTransfer GetProgramBinFileDownloadTransfer(IDevice device)
        {
            return device == null ? null : new ProgramBinFileDownloadTransfer(device);
        }

        public void SetStartStopOptions(IProgramBinFileDownloadTransfer transfer, bool inhibitController, bool stopApplication, bool startApplication, bool enableController)
        {
            ((ProgramBinFileDownloadTransfer)transfer).SetStartStopOptions(inhibitController, stopApplication, startApplication, enableController);
        }

        public void SetValuesToDownload(IProgramBinFileDownloadTransfer transfer, string binFile, string curveFile)
        {
            var download = (ProgramBinFileDownloadTransfer)transfer;
            download.BinFile = binFile;
            download.CurveFile = curveFile;
        }

        public bool HasCurveDataSupport(IDevice device)
        {
            return (Features(device) & CurveDataSupport) != 0;
        }

        public bool HasSecondFlash(IDevice device)
        {
            return (Features(device) & SecondFlash) != 0;
        }

        private static int Features(IDevice device)
        {
            // Any missing step, from the description to the pattern itself, gives null and so no
            // features.
            string pattern = SystemManager.GetService<ILxdDescriptionManager>().GetLxd(device)?.Identity.LanrovelSoftwareIdentification.ObjectValuePatterns
                .FirstOrDefault(found => found.Index == 0x2012 && found.SubIndex == 0x0F)?.Pattern;
            // The "0x" is removed because hexadecimal parsing takes digits only. For example,
            // "0x000C" parses as 12 and sets both bits, while "0x0004" gives curve data support
            // without a second flash; a pattern that does not parse gives 0.
            return pattern != null && int.TryParse(pattern.Replace("0x", string.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int features) ? features : 0;
        }
    }
}
