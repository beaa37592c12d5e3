namespace Lanrovel.Engineering.DataTransferManager.Contracts.SystemFacade
{
    /// <summary>What a transfer hands to the strategy that does its work, to report through.</summary>
    public interface ITransferNotification
    {
        void NotifyProgress(int current, int maximum, string text);

        void NotifyError(string error);

        void NotifyMessage(string message, bool isWarning);
    }
}
