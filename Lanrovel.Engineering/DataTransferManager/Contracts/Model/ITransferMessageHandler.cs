namespace Lanrovel.Engineering.DataTransferManager.Contracts.Model
{
    /// <summary>Takes the progress, errors and messages of running transfers.</summary>
    public interface ITransferMessageHandler
    {
        void NotifyProgress(ITransfer transfer, int current, int maximum, string text);

        void NotifyError(ITransfer transfer, string error);

        void NotifyMessage(ITransfer transfer, string message, bool isWarning);

        void NotifyFinished(ITransfer transfer);
    }
}
