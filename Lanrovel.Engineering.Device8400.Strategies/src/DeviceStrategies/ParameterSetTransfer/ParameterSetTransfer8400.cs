using System.Collections.Generic;
using Lanrovel.Engineering.Device.Contracts.Strategies;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Strategies;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.SystemFacade;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;

namespace Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies.ParameterSetTransfer
{
    /// <summary>
    /// The parameter set upload and download of the 8400 drives, one parameter after another: the
    /// upload reads every parameter of the drive's description (and of its modules), the download
    /// writes the values given for the axis. A parameter that cannot be read or written is told to
    /// the notification and the transfer goes on with the next; each parameter done is progress.
    /// </summary>
    internal class ParameterSetTransfer8400 : IParameterSetUpload, IParameterSetDownload, IDeviceStrategy
    {
        private volatile bool abortPending;

        public IDevice Device { get; set; }

        [Dependency]
        public IParameterManager ParameterManager { get; set; }

        public bool HasParameterSetUpload => true;

        public bool HasParameterSetDownload => true;

        /// <summary>The values read; those that could not be read are left out.</summary>
        public List<IParameterValue> UploadParameterSet(IParameterSetTransferNotification notification)
        {
            ReadOnlyCollection<IParameter> parameters = this.ParameterManager.GetParameters(this.Device);
            var values = new List<IParameterValue>(parameters.Count);
            this.ForEach(parameters.Count, notification, index =>
            {
                IParameterResult result = this.ParameterManager.Read(parameters[index]);
                if (!result.HasError)
                {
                    values.Add(result.ParameterValue);
                }

                return result;
            });
            return values;
        }

        /// <summary>True when every value of the axis was written; false when one was not or the download was aborted.</summary>
        public bool DownloadParameterSet(int axis, Dictionary<int, ReadOnlyCollection<IParameterValue>> parameterValues, IParameterSetTransferNotification notification)
        {
            return parameterValues.TryGetValue(axis, out ReadOnlyCollection<IParameterValue> values)
                && this.ForEach(values.Count, notification, index => this.ParameterManager.Write(values[index]));
        }

        public void Abort()
        {
            this.abortPending = true;
        }

        /// <summary>Transfers the parameters in order until done or aborted; true when all were transferred without error.</summary>
        private bool ForEach(int count, IParameterSetTransferNotification notification, System.Func<int, IParameterResult> transfer)
        {
            this.abortPending = false;
            bool transferred = true;
            for (int index = 0; index < count; index++)
            {
                if (this.abortPending)
                {
                    return false;
                }

                IParameterResult result = transfer(index);
                if (result.HasError)
                {
                    notification.NotifyError(result);
                    transferred = false;
                }

                notification.NotifyProgress(index + 1, count, string.Empty);
            }

            return transferred;
        }
    }
}
