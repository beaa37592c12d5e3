using System;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;

namespace Lanrovel.Gui.DataTransfer
{
    /// <summary>The apply button of a transfer window was pressed; set <see cref="CloseDialog"/> to close the window.</summary>
    public class ApplyButtonClickedEventArgs : EventArgs
    {
        public ApplyButtonClickedEventArgs(ITransferProcess transferProcess)
        {
            this.TransferProcess = transferProcess;
        }

        public ITransferProcess TransferProcess { get; }

        public bool CloseDialog { get; set; }
    }
}
