/*
 * Status of a transfer: in progress, then succeeded, failed or aborted.
 */
namespace Lanrovel.Engineering.DataTransferManager.Contracts.Model
{
    public enum TransferState
    {
        InProgress,
        Succeeded,
        Failed,
        Aborted,
    }
}
