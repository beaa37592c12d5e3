using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrovel.Engineering;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.DataTransferManager.Contracts.Services;

namespace Lanrovel.Implementations.DataTransferManager
{
    /// <summary>
    /// Runs a process's transfers in the background, in the order they were added: a transfer
    /// that is not sequential runs alongside the ones next to it that are not either, a sequential
    /// one runs alone. A transfer that throws is reported as an error and finished.
    /// </summary>
    internal sealed class TransferManager : IDataTransferManager
    {
        private readonly SystemManager.ITracing tracing;

        public TransferManager()
        {
            this.tracing = SystemManager.GetTracing(this);
        }

        public ITransferProcess CreateTransferProcess()
        {
            return new TransferProcess();
        }

        public void Add(ITransferProcess transferProcess, ITransfer transfer)
        {
            ((TransferProcess)transferProcess).Add(transfer);
        }

        public void Start(ITransferProcess transferProcess, ITransferMessageHandler messageHandler)
        {
            ReadOnlyCollection<ITransfer> transfers = transferProcess.Transfers;
            Task.Run(() =>
            {
                var running = new List<Task>();
                foreach (ITransfer transfer in transfers)
                {
                    if (transfer.IsSequential)
                    {
                        Task.WaitAll(running.ToArray());
                        running.Clear();
                        this.Execute(transfer, messageHandler);
                    }
                    else
                    {
                        running.Add(Task.Run(() => this.Execute(transfer, messageHandler)));
                    }
                }

                Task.WaitAll(running.ToArray());
            });
        }

        private void Execute(ITransfer transfer, ITransferMessageHandler messageHandler)
        {
            try
            {
                transfer.Execute(messageHandler);
            }
            catch (Exception exception)
            {
                this.tracing.Exception(exception);
                messageHandler.NotifyError(transfer, exception.Message);
                messageHandler.NotifyFinished(transfer);
            }
        }
    }
}
