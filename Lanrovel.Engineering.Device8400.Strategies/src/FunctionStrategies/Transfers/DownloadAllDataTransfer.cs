using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Strategies;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.SystemFacade;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Model.Device;
using SystemManager = Lanrovel.Engineering.SystemManager;
using Lanrovel.Engineering.Device8400.Strategies.Properties;
// ReSharper disable LocalizableElement

namespace Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies.Transfers
{
    /// <summary>
    /// Represents a transfer to download all parameter to device.
    /// </summary>
    public class DownloadAllDataTransfer : ITransfer, IParameterSetTransferNotification
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DownloadAllDataTransfer"/> class.
        /// </summary>
        /// <param name="sourceDevice">current device.</param>
        /// <param name="targetDevice">The drive.</param>
        public DownloadAllDataTransfer(IDevice sourceDevice, IDevice targetDevice)
        {
            Device = targetDevice;
            SourceDevice = sourceDevice;
        }

        #region properties

        /// <summary>
        /// Gets the source device.
        /// </summary>
        /// <value>
        /// The source device.
        /// </value>
        public IDevice SourceDevice { get; private set; }

        /// <summary>
        /// Gets the device object represents the device to use in transfer.
        /// </summary>
        public IDevice Device { get; private set; }

        /// <summary>
        /// Gets the sub state.
        /// </summary>
        public TransferState State { get; private set; }

        /// <summary>
        /// Gets whether to execute the transfer sequential (.i.e. one after another).
        /// </summary>
        public bool IsSequential => false;

        #endregion

        #region implementation of ITransfer

        /// <summary>
        /// Executes the transfer.
        /// </summary>
        /// <param name="messageHandler">The transfer handles messages via pass on message handler.</param>
        public void Execute(ITransferMessageHandler messageHandler)
        {
            this.MessageHandler = messageHandler;
            this.State = TransferState.InProgress;
            this.IsAborted = false;
            try
            {
                var parameterManager = SystemManager.GetService<IParameterManager>();
                // All parameters of the source device are read here, before any abort check, so an
                // abort takes effect only once this read finishes.
                var sourceParameterResults = parameterManager.Read(parameterManager.GetParameters(this.SourceDevice));

                var parameterValues = new List<IParameterValue>(sourceParameterResults.Count);
                foreach (var parameterResult in sourceParameterResults)
                {
                    if (IsAborted)
                    {
                        throw new TransferAbortedException();
                    }

                    var sourceParameterValue = parameterResult.ParameterValue;
                    // Values that failed to read or are not downloadable are skipped silently.
                    if (sourceParameterValue != null && sourceParameterValue.Parameter.Attributes.IsDownloadable())
                    {
                        ParameterId id = sourceParameterValue.Parameter.Id;
                        IParameter parameter = parameterManager.GetParameter(this.Device, id);

                        // A parameter missing or invalid on the target is reported and skipped, so
                        // the download continues with the rest and can still succeed.
                        if (parameter == null)
                        {
                            messageHandler.NotifyError(this, string.Format(Resources.ParameterNotFoundAtTarget, id));
                            continue;
                        }

                        var targetParameterValue = parameterManager.CreateParameterValue(parameter, sourceParameterValue.Value);
                        if (!targetParameterValue.IsValid)
                        {
                            messageHandler.NotifyError(this, string.Format(Resources.ParameterValueNotValidAtTarget, id));
                            continue;
                        }

                        parameterValues.Add(targetParameterValue);
                    }
                }

                var deviceStrategyManager = SystemManager.GetService<IDeviceStrategyManager>();
                // Kept in a property so Abort can reach the strategy while the download runs.
                this.ParameterSetDownloadStrategy = deviceStrategyManager.GetStrategy<IParameterSetDownload>(this.Device);
                if (this.ParameterSetDownloadStrategy == null || this.ParameterSetDownloadStrategy.HasParameterSetDownload == false)
                {
                    // The same "no strategy" resource text as the upload transfers is used here.
                    throw new Exception(Resources.UploadErrorNoStrategy);
                }

                // source parameter values is always single axis needed only one axis for download.
                const int targetAxis = 0;
                // Every value goes under axis 0, the same key passed as targetAxis.
                var parameterValueDictionary = new Dictionary<int, ReadOnlyCollection<IParameterValue>>
                {
                    { 
                        targetAxis, 
                        new ReadOnlyCollection<IParameterValue>(parameterValues) 
                    }
                };
                var success = this.ParameterSetDownloadStrategy.DownloadParameterSet(targetAxis, parameterValueDictionary, this);
                
                // Progress jumps straight to 100; the strategy's own progress goes through
                // NotifyProgress unscaled.
                messageHandler.NotifyProgress(this, 100, 100, "");
                // An abort during the download wins over the download's result.
                if (IsAborted)
                {
                    throw new TransferAbortedException();
                }

                if (success)
                {
                    this.State = TransferState.Succeeded;
                }
                else
                {
                    this.State = TransferState.Failed;
                }
            }
            catch (TransferAbortedException)
            {
                this.State = TransferState.Aborted;
            }
            catch (Exception e)
            {
                this.State = TransferState.Failed;
                messageHandler.NotifyError(this, e.Message);
            }

            // NotifyFinished is always sent, and the handler is released so late strategy
            // callbacks are ignored.
            messageHandler.NotifyFinished(this);
            this.MessageHandler = null;
        }

        /// <summary>
        /// Aborts the transfer asynchronous.
        /// </summary>
        public void Abort()
        {
            IsAborted = true;
            this.ParameterSetDownloadStrategy?.Abort();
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
            // Callbacks arriving after Execute has finished are dropped.
            if (this.MessageHandler == null)
            {
                return;
            }
            this.MessageHandler.NotifyProgress(this, current, max, message);
        }

        /// <summary>
        /// Parameter transfer sends an error without any parameter result.
        /// </summary>
        /// <param name="transferError">The transfer error.</param>
        public void NotifyError(object transferError)
        {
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
            // The parameter result must not be null, or this throws; unlike the upload export,
            // every error is only reported and never affects State.
            this.NotifyError(parameterResult.Error);
        }


        #endregion

        #region members

        private ITransferMessageHandler MessageHandler { get; set; }
        private bool IsAborted { get; set; }
        private IParameterSetDownload ParameterSetDownloadStrategy { get; set; }

        #endregion

    }
}
