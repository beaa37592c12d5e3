using System;

namespace Lanrovel.Engineering.DataTransferManager.Contracts.Model
{
    /// <summary>Ends a transfer that was aborted.</summary>
    public class TransferAbortedException : Exception
    {
    }
}
