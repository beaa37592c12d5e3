using Lanrovel.Engineering.DataTransferManager.Contracts.Model;

namespace Lanrovel.Engineering.LforceFilesTransfer.Contracts.Model
{
    /// <summary>The download of project files to a device.</summary>
    public interface ILforceProjectsFilesDownloadTransfer : ITransfer
    {
    }
}
