using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.DataTransferManager.Contracts.Model
{
    /// <summary>One transfer of data to or from a device.</summary>
    public interface ITransfer
    {
        IDevice Device { get; }

        TransferState State { get; }

        /// <summary>Whether the transfer must run alone, not alongside the other transfers of its process.</summary>
        bool IsSequential { get; }

        /// <summary>Runs the transfer, reporting to the handler; it ends with NotifyFinished.</summary>
        void Execute(ITransferMessageHandler messageHandler);

        void Abort();
    }
}
