using Lanrovel.Engineering.DataTransferManager.Contracts.SystemFacade;

namespace Lanrovel.Engineering.LforceFilesTransfer.Contracts.SystemFacade
{
    /// <summary>What the download of Lforce project files reports through.</summary>
    public interface ILforceProjectsFilesTransferNotification : ITransferNotification
    {
    }
}
