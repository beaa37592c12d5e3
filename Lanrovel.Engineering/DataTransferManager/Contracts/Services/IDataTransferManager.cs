using Lanrovel.Engineering.DataTransferManager.Contracts.Model;

namespace Lanrovel.Engineering.DataTransferManager.Contracts.Services
{
    /// <summary>Creates transfer processes and runs them.</summary>
    public interface IDataTransferManager
    {
        ITransferProcess CreateTransferProcess();

        void Add(ITransferProcess transferProcess, ITransfer transfer);

        /// <summary>Runs the process's transfers in the background, reporting to the handler.</summary>
        void Start(ITransferProcess transferProcess, ITransferMessageHandler messageHandler);
    }
}
