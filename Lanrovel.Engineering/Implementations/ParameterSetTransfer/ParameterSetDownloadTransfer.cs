/*
 * Carries out a parameter set download when the transfer framework calls Download. The steps run
 * in a fixed order, and each runs only if the one before succeeded. First, when
 * LoadLanrovelDefault is set, the writable, downloadable parameters that have a default get that
 * default. Then Values are written in list order, and finally, when SaveParameterSet is set, the
 * set is saved in the user's memory. Write does the per-value work: it checks for an abort,
 * reports progress and reports the first error.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Model;
using Lanrovel.Implementations.DataTransferManager;
using Lanrovel.Implementations.Parameter;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.ParameterSetTransfer
{
    /// <summary>
    /// Writes parameter values to a device: first, where asked, the Lanrovel default values (the
    /// description's defaults of the downloadable parameters), then the values, then, where asked, saves
    /// the parameter set in the device.
    /// </summary>
    internal sealed class ParameterSetDownloadTransfer : DeviceDownloadTransfer, IParameterSetDownloadTransfer
    {
        private const string LoadingDefaults = "TextForProgress_0004";

        public ParameterSetDownloadTransfer(IDevice device)
            : base(device)
        {
        }

        public bool LoadLanrovelDefault { get; set; }

        public bool SaveParameterSet { get; set; }

        public IList<IParameterValue> Values { get; set; } = new List<IParameterValue>();

        protected override bool Download(ITransferMessageHandler messageHandler)
        {
            var parameterManager = SystemManager.GetService<IParameterManager>();
            if (this.LoadLanrovelDefault)
            {
                messageHandler.NotifyProgress(this, 0, 100, LoadingDefaults);
                // Only parameters that are downloadable, writable and have a default take part;
                // the list is built in full before writing starts.
                var defaults = parameterManager.GetParameters(this.Device).OfType<DeviceParameter>()
                    .Where(parameter => parameter.Attributes.IsDownloadable() && parameter.Attributes.HasWriteAccess() && parameter.Definition.Default != null)
                    .Select(parameter => parameter.Definition.Default == null ? null : parameterManager.CreateParameterValue(parameter, parameter.Definition.Default));
                // A failed default write ends the download before any of Values is written.
                if (!this.Write(messageHandler, parameterManager, defaults.ToList()))
                {
                    return false;
                }
            }

            // Saving passes false, so this path always saves in the user's memory, never the
            // OEM's.
            return this.Write(messageHandler, parameterManager, this.Values)
                && (!this.SaveParameterSet || SaveParameterSetTransfer.Save(this, messageHandler, false));
        }

        private bool Write(ITransferMessageHandler messageHandler, IParameterManager parameterManager, IList<IParameterValue> values)
        {
            // Stops at the first write with an error, or at an abort seen before a value. Values
            // written before that stay written and the rest are skipped; an empty list returns
            // true.
            for (int written = 0; written < values.Count; written++)
            {
                if (this.Aborted)
                {
                    return false;
                }

                IParameterValue value = values[written];
                // Progress counts the values done so far: with 3 values it reports 0, 1 and 2 of
                // 3.
                messageHandler.NotifyProgress(this, written, values.Count, string.Format(CultureInfo.InvariantCulture, WritingParameter, value.Parameter.Id));
                if (parameterManager.Write(value).HasError)
                {
                    messageHandler.NotifyError(this, string.Format(CultureInfo.InvariantCulture, NotWritten, value.Parameter.Id));
                    return false;
                }
            }

            return true;
        }
    }
}
