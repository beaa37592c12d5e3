using System;
using System.Threading;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.StrategyLibrary.Common
{
    /// <summary>What follows the download of an application to a device.</summary>
    public static class LdaFileDownload
    {
        private const string WaitingForApplication = "TextForProgress_0005";

        /// <summary>
        /// After a successful download, waits (up to 30 s) until the application of the device runs
        /// again, where the device reports its application state.
        /// </summary>
        public static void PostTransferWait(ITransfer transfer, ITransferMessageHandler messageHandler)
        {
            IApplicationState applicationState = SystemManager.GetService<IApplicationState>();
            if (transfer.State != TransferState.Succeeded || applicationState == null || applicationState.HasApplicationState(transfer.Device) == ApplicationStateAccess.None)
            {
                return;
            }

            DateTime until = DateTime.Now.AddSeconds(30);
            for (int waited = 0; DateTime.Now < until; waited++)
            {
                messageHandler.NotifyProgress(transfer, waited, 60, WaitingForApplication);
                IApplicationStateResult state = applicationState.GetApplicationState(transfer.Device, false);
                if (!state.HasError && state.Result == ApplicationState.Running)
                {
                    return;
                }

                Thread.Sleep(500);
            }
        }
    }
}
