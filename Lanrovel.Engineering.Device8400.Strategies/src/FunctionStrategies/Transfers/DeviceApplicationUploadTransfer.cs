using System;
using SystemManager = Lanrovel.Engineering.SystemManager;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Strategies;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.SystemFacade;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Password.Contracts.Services;
using Lanrovel.Engineering.SafetyEditor.Contracts.Model;
using Lanrovel.Engineering.SafetyEditor.Contracts.Services;
using Lanrovel.Model.Device;
using Lanrovel.Engineering.GciManager.Contracts.Services;
using Lanrovel.Engineering.GciManager.Contracts.Model;
using Lanrovel.Engineering.PackageManagement.Contracts.Model;
using System.Collections.Generic;
using Lanrovel.Engineering.Device8400.Strategies.Properties;
// ReSharper disable LocalizableElement

namespace Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies.Transfers
{
    /// <summary>
    /// Represents a device application upload transfer to upload device application to device files (.drv/.srv/.ssv) from device.
    /// </summary>
    public class DeviceApplicationUploadTransfer : ITransfer, IParameterSetTransferNotification
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceApplicationUploadTransfer"/> class.
        /// </summary>
        /// <param name="device">The device to upload the device application from.</param>
        public DeviceApplicationUploadTransfer(IDevice device)
        {
            Device = device;
        }

        #region properties

        /// <summary>
        /// Gets the device to upload the device application from.
        /// </summary>
        public IDevice Device
        {
            get;
        }

        /// <summary>
        /// Gets the sub state.
        /// </summary>
        public TransferState State { get; private set; }

        /// <summary>
        /// Gets whether to execute the transfer sequential (.i.e. one after another).
        /// </summary>
        public bool IsSequential { get; }

        /// <summary>
        /// Gets the parameter values to export into device application.
        /// </summary>
        public IEnumerable<IParameterValue> ParameterValues { get; private set; }

        /// <summary>
        /// Gets the safety data to export into device application.
        /// </summary>
        public ISafetyData SafetyData { get; private set; }

        /// <summary>
        /// Gets or sets the options for writing a device application file.
        /// </summary>
        public WriteDeviceApplicationFileOptions ExportOptions
        { get; set; }

        #endregion

        #region members

        private CancelationToken safetyCancelationToken;
        #endregion

        #region implementation of ITransfer

        /// <summary>
        /// Executes the transfer.
        /// </summary>
        /// <param name="messageHandler">The transfer handles messages via pass on message handler.</param>
        public void Execute(ITransferMessageHandler messageHandler)
        {
            // All per-run state is cleared first so a reused instance never reports values, safety
            // data or errors from a previous run.
            MessageHandler = messageHandler;
            State = TransferState.InProgress;
            IsAborted = false;
            HasUploadErrors = false;
            ParameterValues = null;
            SafetyData = null;
            try
            {
                var passwordManager = SystemManager.GetService<IPasswordManager>();
                // A password-protected drive is refused before any communication, so the transfer
                // fails with a readable message instead of partial data.
                if (passwordManager.HasPasswordFunctionality(Device) && passwordManager.IsProtected(Device))
                {
                    throw new Exception(Resources.UploadErrorDeviceProtected);
                }

                // Progress is split into bands: 0 to 5 for preparation, 5 to 70 for the parameter
                // set upload via NotifyProgress, 70 to 100 for safety data.
                messageHandler.NotifyProgress(this, 5, 100, "");
                if (IsAborted)
                {
                    throw new TransferAbortedException();
                }

                var deviceStrategyManager = SystemManager.GetService<IDeviceStrategyManager>();
                // The strategy is kept in a property while the upload runs so that Abort can reach
                // it from another thread.
                ParameterSetUploadStrategy = deviceStrategyManager.GetStrategy<IParameterSetUpload>(Device);
                if (ParameterSetUploadStrategy == null || ParameterSetUploadStrategy.HasParameterSetUpload == false)
                {
                    throw new Exception(Resources.UploadErrorNoStrategy);
                }

                // The upload reports per-parameter errors back through NotifyError on this object,
                // which may set HasUploadErrors before this call returns.
                ParameterValues = ParameterSetUploadStrategy.UploadParameterSet(this);
                // Cleared right after the upload so a later Abort does not act on a strategy that
                // has already finished.
                ParameterSetUploadStrategy = null;

                // Any registered upload error fails the whole export, except errors NotifyError
                // chose to ignore.
                if (HasUploadErrors)
                {
                    throw new Exception(Resources.ParameterSetUploadFailed);
                }

                if (IsAborted)
                {
                    throw new TransferAbortedException();
                }

                messageHandler.NotifyProgress(this, 70, 100, "");
                if (IsAborted)
                {
                    throw new TransferAbortedException();
                }

                // Safety data is only read when both safety files exist on the drive; a missing
                // file is a notice, not an error.
                if (CheckIfSafetyDataExists(messageHandler))
                {
                    var safetyManager = SystemManager.GetService<ISafetyManager>();
                    if (safetyManager.HasParameterisedSafetyOption(Device, HostApplication.XDrive))
                    {
                        this.safetyCancelationToken = new CancelationToken();
                        // The token is held in a field so Abort can cancel this possibly long
                        // read; the finally block drops it again.
                        this.SafetyData = safetyManager.UploadSafetyData(Device, this.safetyCancelationToken);
                        // Missing safety data is reported but does not fail the transfer; State
                        // still becomes Succeeded.
                        if (this.SafetyData == null)
                        {
                            messageHandler.NotifyError(this, Resources.SafetyDataNotPresent);
                        }
                    }
                }

                messageHandler.NotifyProgress(this, 100, 100, "");
                if (IsAborted)
                {
                    throw new TransferAbortedException();
                }

                State = TransferState.Succeeded;
            }
            catch (TransferAbortedException)
            {
                State = TransferState.Aborted;
            }
            catch (Exception e)
            {
                State = TransferState.Failed;
                messageHandler.NotifyError(this, e.Message);
            }
            finally
            {
                // Runs on every exit path so Abort never signals a token from a finished run.
                this.safetyCancelationToken = null;
            }

            // NotifyFinished is always sent, whatever the outcome, and the handler is released
            // afterwards so late notifications from the strategy are dropped.
            messageHandler.NotifyFinished(this);
            MessageHandler = null;
        }

        /// <summary>
        /// Returns true only when both safety files can be sized on the drive; no connection or any
        /// exception counts as no safety data.
        /// </summary>
        private bool CheckIfSafetyDataExists(ITransferMessageHandler messageHandler)
        {
            var gciManager = SystemManager.GetService<IGciManager>();
            IGciConnection gciConnection = gciManager.GetGciConnection(Device);
            if (gciConnection == null)
            {
                return false;
            }

            try
            {
                if (gciManager.GetFileSize(gciConnection, @"Device:\NVM\safety\SafePWD.pwd") == null)
                {
                    messageHandler.NotifyMessage(this, Resources.NoSafetyDataPresent, false);
                    return false;
                }

                if (gciManager.GetFileSize(gciConnection, @"Device:\NVM\safety\SafePar.ssf") == null)
                {
                    messageHandler.NotifyMessage(this, Resources.NoSafetyDataPresent, false);
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // The connection is closed even on the early returns inside the try.
                gciManager.CloseConnection(gciConnection);
            }

            return true;
        }

        /// <summary>
        /// Aborts the transfer asynchronous.
        /// </summary>
        public void Abort()
        {
            // The flag is set first so Execute notices the abort at its next check even if neither
            // operation is currently running.
            IsAborted = true;
            this.safetyCancelationToken?.Abort();
            ParameterSetUploadStrategy?.Abort();
        }
        #endregion

        #region implementation of ITransferNotification
        /// <summary>
        /// Transfer sends a progress notification.
        /// </summary>
        /// <param name="current">The current.</param>
        /// <param name="max">The max.</param>
        /// <param name="message">The message.</param>
        public void NotifyProgress(int current, int max, string message)
        {
            // Maps the strategy's progress onto the 5..70 band, e.g. current 50 of max 100 gives
            // 50*65/100 = 32, plus 5 is 37. A max of 0 throws DivideByZeroException.
            var progressWtihinPercentRange = current * 65 / max;
            var overallProgress = progressWtihinPercentRange + 5;

            this.MessageHandler?.NotifyProgress(this, overallProgress, 100, message);
        }

        /// <summary>
        /// Parameter transfer sends an error notification.
        /// </summary>
        /// <param name="transferError">The transfer error object.</param>
        public void NotifyError(object transferError)
        {
            this.NotifyErrorPrivate(transferError, true);
        }

        /// <summary>
        /// Parameter transfer sends an error notification.
        /// </summary>
        /// <param name="parameterResult">The IParameterResult object.</param>
        public void NotifyError(IParameterResult parameterResult)
        {
            bool registerError = true;
            if (parameterResult?.Parameter != null)
            {
                var cp = parameterResult.Parameter as ICodeParameter;
                // Non-setting code parameters 15000..15999 are still reported but do not fail the
                // upload.
                if (cp != null && cp.Code >= 15000 && cp.Code <= 15999 && cp.Attributes.IsSetting() == false)
                {
                    // device error can be ignored, since this has no effect on device application (download) but reports
                    // strange error if drive is winded up or disabled and output is overwritten...
                    registerError = false;
                }
            }

            object transferError = parameterResult?.Error;
            if (parameterResult?.Parameter != null)
            {
                // Prefixing the parameter id tells the user which parameter failed.
                transferError = parameterResult.Parameter.Id.IdString + ": " + parameterResult.Error;
            }

            this.NotifyErrorPrivate(transferError, registerError);
        }

        private void NotifyErrorPrivate(object transferError, bool registerError)
        {
            // Only registered errors set HasUploadErrors; every error is still passed on to the
            // handler.
            if (registerError == true)
            {
                HasUploadErrors = true;
            }

            if (transferError != null)
            {
                MessageHandler?.NotifyError(this, transferError.ToString());
            }
            else
            {
                MessageHandler?.NotifyError(this, "");
            }
        }
        #endregion
        #region members

        private ITransferMessageHandler MessageHandler { get; set; }
        private bool IsAborted { get; set; }
        private bool HasUploadErrors { get; set; }
        private IParameterSetUpload ParameterSetUploadStrategy { get; set; }
        #endregion
    }
}
