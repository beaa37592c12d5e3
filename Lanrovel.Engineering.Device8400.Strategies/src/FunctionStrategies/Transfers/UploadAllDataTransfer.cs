/*
 * Uploads every parameter from a device and remaps the values onto a target device's parameters,
 * then uploads safety data when the device has that option. Execute runs synchronously: it checks
 * the password, finds the upload strategy, uploads, maps, uploads safety data, and reports
 * progress 5, then 5 to 70 through strategy callbacks, then 70 and 100. Abort may be called while
 * Execute runs; it sets a flag checked between steps and cancels whichever of the strategy or
 * safety token is active. Results land in TargetParameterValues and TargetSafetyData, and State
 * ends as Succeeded, Aborted or Failed, with NotifyFinished sent on every path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Strategies;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.SystemFacade;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.Password.Contracts.Services;
using Lanrovel.Engineering.SafetyEditor.Contracts.Model;
using Lanrovel.Engineering.SafetyEditor.Contracts.Services;
using Lanrovel.Model.Device;
using Lanrovel.Engineering.Device8400.Strategies.Properties;
using Lanrovel.Engineering.PackageManagement.Contracts.Model;
using SystemManager = Lanrovel.Engineering.SystemManager;
// ReSharper disable LocalizableElement

namespace Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies.Transfers
{
    /// <summary>
    /// Represents a transfer to upload all parameter from device.
    /// </summary>
    public class UploadAllDataTransfer : ITransfer, IParameterSetTransferNotification
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UploadAllDataTransfer"/> class.
        /// </summary>
        /// <param name="sourceDevice">The Current Device .</param>
        /// <param name="targetDevice">The drive.</param>
        public UploadAllDataTransfer(IDevice sourceDevice, IDevice targetDevice)
        {
            // The first argument is the device read from; the second only supplies the parameter
            // definitions used for mapping and may be null.
            Device = sourceDevice;
            TargetDevice = targetDevice;
        }

        #region properties

        /// <summary>
        /// Gets the target device.
        /// </summary>
        /// <value>
        /// The target device.
        /// </value>
        public IDevice TargetDevice { get; private set; }

        /// <summary>
        /// Gets the device object represents the device to use in transfer.
        /// </summary>
        public IDevice Device { get; private set; }

        /// <summary>
        /// Gets the resulting parameter values.
        /// </summary>
        public ReadOnlyCollection<IParameterValue> TargetParameterValues { get; private set; }

        /// <summary>
        /// Gets the resulting safety data.
        /// </summary>
        public ISafetyData TargetSafetyData { get; private set; }

        /// <summary>
        /// Gets the sub state.
        /// </summary>
        public TransferState State { get; private set; }

        /// <summary>
        /// Gets whether to execute the transfer sequential (.i.e. one after another).
        /// </summary>
        public bool IsSequential => false;

        #endregion

        #region members

        /// <summary>
        /// Non-null only during the safety upload, so Abort can cancel that step; cleared in
        /// finally.
        /// </summary>
        private CancelationToken safetyCancelationToken;

        #endregion

        #region implementation of ITransfer

        /// <summary>
        /// Executes the transfer.
        /// </summary>
        /// <param name="messageHandler">The transfer handles messages via pass on message handler.</param>
        public void Execute(ITransferMessageHandler messageHandler)
        {
            // Kept so the strategy's NotifyProgress and NotifyError callbacks can reach the
            // handler while the upload runs; cleared at the end so late callbacks are dropped.
            MessageHandler = messageHandler;
            State = TransferState.InProgress;
            // Reset so the same instance can run again after an earlier abort.
            IsAborted = false;
            try
            {
                var passwordManager = SystemManager.GetService<IPasswordManager>();
                // A password-protected device ends as Failed, with the resource message sent
                // through the general catch below.
                if (passwordManager.HasPasswordFunctionality(Device) && passwordManager.IsProtected(Device))
                {
                    throw new Exception(Resources.UploadErrorDeviceProtected);
                }

                messageHandler.NotifyProgress(this, 5, 100, "");
                if (IsAborted)
                {
                    throw new TransferAbortedException();
                }

                var deviceStrategyManager = SystemManager.GetService<IDeviceStrategyManager>();
                // Held in a property so Abort can reach the strategy during UploadParameterSet;
                // set to null right after so a later Abort does not touch it.
                ParameterSetUploadStrategy = deviceStrategyManager.GetStrategy<IParameterSetUpload>(Device);
                if (ParameterSetUploadStrategy == null || ParameterSetUploadStrategy.HasParameterSetUpload == false)
                {
                    throw new Exception(Resources.UploadErrorNoStrategy);
                }

                // The strategy reports back through this object's NotifyProgress and NotifyError
                // while it runs.
                var sourceParameterValues = ParameterSetUploadStrategy.UploadParameterSet(this);
                ParameterSetUploadStrategy = null;

                if (IsAborted)
                {
                    throw new TransferAbortedException();
                }

                var targetParameterValues = new List<IParameterValue>(sourceParameterValues.Count);
                if (IsAborted)
                {
                    throw new TransferAbortedException();
                }

                var parameterManager = SystemManager.GetService<IParameterManager>();
                foreach (var sourceParameterValue in sourceParameterValues)
                {
                    var parameterId = sourceParameterValue.Parameter.Id;
                    // When TargetDevice is null, values are remapped onto the source device's own
                    // parameters.
                    var device = TargetDevice ?? Device;
                    var parameter = parameterManager.GetParameter(device, parameterId);

                    // Missing or invalid parameters are reported one by one and skipped without
                    // failing the transfer, so State can be Succeeded with fewer values than were
                    // uploaded.
                    if (parameter == null)
                    {
                        messageHandler.NotifyError(this, string.Format(Resources.ParameterNotFoundAtTarget, parameterId));
                        continue;
                    }

                    var targetParameterValue = parameterManager.CreateParameterValue(parameter, sourceParameterValue.Value);
                    if (!targetParameterValue.IsValid)
                    {
                        messageHandler.NotifyError(this, string.Format(Resources.ParameterValueNotValidAtTarget, parameterId));
                        continue;
                    }

                    targetParameterValues.Add(targetParameterValue);
                }

                // Published only after the whole loop, wrapped read-only so callers cannot change
                // the list.
                TargetParameterValues = new ReadOnlyCollection<IParameterValue>(targetParameterValues);

                messageHandler.NotifyProgress(this, 70, 100, "");
                if (IsAborted)
                {
                    throw new TransferAbortedException();
                }

                var safetyManager = SystemManager.GetService<ISafetyManager>();
                // Safety data is uploaded only for devices with a parameterised safety option for
                // the XDrive host; otherwise TargetSafetyData is left untouched.
                if (safetyManager.HasParameterisedSafetyOption(Device, HostApplication.XDrive))
                {
                    this.safetyCancelationToken = new CancelationToken();
                    TargetSafetyData = safetyManager.UploadSafetyData(Device, this.safetyCancelationToken);
                    // Missing safety data is reported as an error but does not change the outcome;
                    // State can still become Succeeded.
                    if (TargetSafetyData == null)
                    {
                        messageHandler.NotifyError(this, Resources.SafetyDataNotPresent);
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
                // An abort ends quietly, with no error message sent.
                State = TransferState.Aborted;
            }
            catch (Exception e)
            {
                // Any other exception, including the resource-message exceptions thrown above,
                // ends as Failed and forwards its message.
                State = TransferState.Failed;
                messageHandler.NotifyError(this, e.Message);
            }
            finally
            {
                // Cleared on every path so an Abort after this point has no token to cancel.
                this.safetyCancelationToken = null;
            }

            // Sent after every outcome, including abort and failure, so the handler always learns
            // the transfer has ended.
            messageHandler.NotifyFinished(this);
            MessageHandler = null;
        }

        /// <summary>
        /// Aborts the transfer asynchronous.
        /// </summary>
        public void Abort()
        {
            // The flag is set first so Execute stops at its next check, even if no strategy or
            // token is active at that moment.
            IsAborted = true;
            this.safetyCancelationToken?.Abort();
            ParameterSetUploadStrategy?.Abort();
        }

        #endregion

        #region implementation of Transfer Notification

        /// <summary>
        /// Parameter transfer sends a progress notification.
        /// </summary>
        /// <param name="current">The current.</param>
        /// <param name="max">The maximum value of a progress control.</param>
        /// <param name="message">The message text.</param>
        public void NotifyProgress(int current, int max, string message)
        {
            if (this.MessageHandler == null)
            {
                return;
            }

            // Maps strategy progress into the 5 to 70 band of the overall bar: current 50 of max
            // 100 gives 50*65/100 = 32 (integer division), plus 5 is 37; current equal to max
            // gives 70. A max of 0 throws DivideByZeroException.
            var progressWtihinPercentRange = current * 65 / max;
            var overallProgress = progressWtihinPercentRange + 5;
            this.MessageHandler.NotifyProgress(this, overallProgress, 100, message);
        }

        /// <summary>
        /// Parameter transfer sends an error without any parameter result.
        /// </summary>
        /// <param name="transferError">The transfer error.</param>
        public void NotifyError(object transferError)
        {
            // Errors reported after Execute has finished are dropped because the handler has been
            // cleared.
            if (this.MessageHandler == null)
            {
                return;
            }

            if (transferError != null)
            {
                MessageHandler.NotifyError(this, transferError.ToString());
            }
            else
            {
                MessageHandler.NotifyError(this, "");
            }
        }

        /// <summary>
        /// Parameter transfer sends an error.
        /// </summary>
        /// <param name="parameterResult">The parameter result</param>
        public void NotifyError(IParameterResult parameterResult)
        {
            // Only the result's Error is forwarded; the parameter's id is not added to the
            // message.
            this.NotifyError(parameterResult.Error);
        }
        #endregion

        #region members

        private ITransferMessageHandler MessageHandler { get; set; }
        /// <summary>
        /// Written by Abort and read by Execute between steps.
        /// </summary>
        private bool IsAborted { get; set; }
        private IParameterSetUpload ParameterSetUploadStrategy { get; set; }

        #endregion
    }
}
