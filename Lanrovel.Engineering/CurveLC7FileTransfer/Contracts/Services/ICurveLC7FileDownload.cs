using Lanrovel.Engineering.CurveLC7FileTransfer.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.CurveLC7FileTransfer.Contracts.Services
{
    /// <summary>Downloads curve files (.lc7) to devices.</summary>
    public interface ICurveLC7FileDownload
    {
        ICurveLC7FileDownloadTransfer GetCurveLC7FileDownloadTransfer(IDevice device);

        /// <summary>Before the download: inhibit the controller, stop the application; after it: start the application, enable the controller.</summary>
        void SetStartStopOptions(ICurveLC7FileDownloadTransfer transfer, bool inhibitController, bool stopApplication, bool startApplication, bool enableController);

        void SetValuesToDownload(ICurveLC7FileDownloadTransfer transfer, string curveFile);
    }
}
