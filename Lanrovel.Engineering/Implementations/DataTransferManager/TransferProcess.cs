/*
 * Collects the transfers of one process, adding and reading under a lock on the list. The process
 * counts as successful only when it has at least one transfer and every one of them has reached
 * Succeeded.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;

namespace Lanrovel.Implementations.DataTransferManager
{
    /// <summary>The transfers of one process, in the order they were added.</summary>
    internal sealed class TransferProcess : ITransferProcess
    {
        private readonly List<ITransfer> transfers = new List<ITransfer>();

        public ReadOnlyCollection<ITransfer> Transfers
        {
            get
            {
                lock (this.transfers)
                {
                    // The wrapper is a view of the list, not a copy, so later Add calls show
                    // through it.
                    return new ReadOnlyCollection<ITransfer>(this.transfers);
                }
            }
        }

        /// <summary>
        /// An empty process is not successful, although All alone would be true for it.
        /// </summary>
        public bool Successful => this.Transfers.Count > 0 && this.Transfers.All(transfer => transfer.State == TransferState.Succeeded);

        public void Add(ITransfer transfer)
        {
            lock (this.transfers)
            {
                this.transfers.Add(transfer);
            }
        }
    }
}
