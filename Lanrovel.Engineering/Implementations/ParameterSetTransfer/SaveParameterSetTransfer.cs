/*
 * Saves the parameter set already on a device by writing its save function. This runs either as a
 * transfer of its own or as the last step of a parameter set download. The static Save does the
 * work for any transfer, and Download runs it with the memory chosen when the object was made.
 */
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Model;
using Lanrovel.Implementations.DataTransferManager;
using Lanrovel.Implementations.Device;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.ParameterSetTransfer
{
    /// <summary>Saves a device's parameter set in its memory, the user's or the OEM's.</summary>
    internal sealed class SaveParameterSetTransfer : DeviceDownloadTransfer, ISaveParameterSetTransfer
    {
        private const string Saving = "TextForProgress_0002";
        private const string NotSaved = "TextForErrorObject_0003";
        private readonly bool oemUser;

        public SaveParameterSetTransfer(IDevice device, bool oemUser)
            : base(device)
        {
            this.oemUser = oemUser;
        }

        /// <summary>Writes the save command for the transfer's device: 1 for the user's memory, 2 for the OEM's.</summary>
        internal static bool Save(ITransfer transfer, ITransferMessageHandler messageHandler, bool oemUser)
        {
            messageHandler.NotifyProgress(transfer, 0, 1, Saving);
            // A non-null result from the write counts as a failure: the error is reported and no
            // final progress is sent.
            if (FunctionParameters.Write(transfer.Device, ParameterSetDownload.SaveFunction, oemUser ? 2 : 1) != null)
            {
                messageHandler.NotifyError(transfer, NotSaved);
                return false;
            }

            // Progress goes from 0 of 1 to 1 of 1 only when the write succeeded.
            messageHandler.NotifyProgress(transfer, 1, 1, Saving);
            return true;
        }

        protected override bool Download(ITransferMessageHandler messageHandler)
        {
            return Save(this, messageHandler, this.oemUser);
        }
    }
}
