using Lanrovel.Engineering.ProgramBinFileTransfer.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.ProgramBinFileTransfer.Contracts.Services
{
    /// <summary>Downloads programs (.bin) and curve data (.lc9) to devices.</summary>
    public interface IProgramBinFileDownload
    {
        IProgramBinFileDownloadTransfer GetProgramBinFileDownloadTransfer(IDevice device);

        /// <summary>Before the download: inhibit the controller, stop the application; after it: start the application, enable the controller.</summary>
        void SetStartStopOptions(IProgramBinFileDownloadTransfer transfer, bool inhibitController, bool stopApplication, bool startApplication, bool enableController);

        /// <summary>The program file and the curve file to download; either may be null.</summary>
        void SetValuesToDownload(IProgramBinFileDownloadTransfer transfer, string binFile, string curveFile);

        bool HasCurveDataSupport(IDevice device);

        /// <summary>Whether the device keeps curve data in a flash memory of its own, apart from the program.</summary>
        bool HasSecondFlash(IDevice device);
    }
}
