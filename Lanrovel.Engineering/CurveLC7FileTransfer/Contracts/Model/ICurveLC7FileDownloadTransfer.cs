using Lanrovel.Engineering.DataTransferManager.Contracts.Model;

namespace Lanrovel.Engineering.CurveLC7FileTransfer.Contracts.Model
{
    /// <summary>The download of a curve file (.lc7) to a device.</summary>
    public interface ICurveLC7FileDownloadTransfer : ITransfer
    {
    }
}
