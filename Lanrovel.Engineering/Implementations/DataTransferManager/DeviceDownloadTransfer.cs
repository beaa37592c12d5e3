/*
 * Runs one device download between optional state changes. Execute chains inhibiting the
 * controller, stopping the application, the subclass's Download, starting the application and
 * enabling the controller with &&. The first step that fails therefore skips every later one,
 * including the restart steps. SetState counts a step as successful when it is not wanted or when
 * the device lacks that state. WriteFile is a helper for Download implementations. Abort in this
 * class only sets a flag, which subclasses read through Aborted.
 */
using System.Globalization;
using Lanrovel.Engineering;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.DeviceApplication.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.DataTransferManager
{
    /// <summary>
    /// A download to one device, run alone: before it, the controller is inhibited and the application
    /// stopped, after it the application started and the controller enabled, as the options say.
    /// Progress and errors are reported as text keys "TextForProgress_&lt;id&gt;_&lt;argument&gt;" and
    /// "TextForErrorObject_&lt;id&gt;_&lt;argument&gt;" that the application turns into its texts.
    /// </summary>
    internal abstract class DeviceDownloadTransfer : ITransfer
    {
        protected const string WritingParameter = "TextForProgress_0001_{0}";
        protected const string WritingFile = "TextForProgress_0003_{0}";
        protected const string NotWritten = "TextForErrorObject_0001_{0}";
        /// <summary>
        /// Has no placeholder, so it is passed unformatted, and it is the same key whichever state
        /// change failed.
        /// </summary>
        private const string StateNotSet = "TextForErrorObject_0002";

        /// <summary>
        /// Volatile so that a write from Abort on another thread is seen by Execute and by
        /// subclasses polling Aborted.
        /// </summary>
        private volatile bool aborted;

        protected DeviceDownloadTransfer(IDevice device)
        {
            this.Device = device;
        }

        public IDevice Device { get; }

        public TransferState State { get; private set; } = TransferState.InProgress;

        public bool IsSequential => true;

        public bool InhibitController { get; set; }

        public bool StopApplication { get; set; }

        public bool StartApplication { get; set; }

        public bool EnableController { get; set; }

        protected bool Aborted => this.aborted;

        public void SetStartStopOptions(bool inhibitController, bool stopApplication, bool startApplication, bool enableController)
        {
            this.InhibitController = inhibitController;
            this.StopApplication = stopApplication;
            this.StartApplication = startApplication;
            this.EnableController = enableController;
        }

        public void Execute(ITransferMessageHandler messageHandler)
        {
            var controller = SystemManager.GetService<IControllerState>();
            var application = SystemManager.GetService<IApplicationState>();
            bool hasController = controller.HasControllerState(this.Device);
            // Only read-write access counts, so a device whose application state is read-only
            // skips both the stop and the start steps.
            bool hasApplication = application.HasApplicationState(this.Device) == ApplicationStateAccess.ReadWrite;
            // Each state step runs only if its option is set and the device supports it; a skipped
            // step returns true and the chain continues.
            bool done = this.SetState(messageHandler, this.InhibitController && hasController, () => controller.SetControllerState(this.Device, ControllerState.Inhibited).HasError)
                && this.SetState(messageHandler, this.StopApplication && hasApplication, () => application.SetApplicationState(this.Device, ApplicationState.Stopped).HasError)
                && this.Download(messageHandler)
                && this.SetState(messageHandler, this.StartApplication && hasApplication, () => application.SetApplicationState(this.Device, ApplicationState.Running).HasError)
                && this.SetState(messageHandler, this.EnableController && hasController, () => controller.SetControllerState(this.Device, ControllerState.Enabled).HasError);
            // An abort wins over the result: a transfer aborted after a successful download still
            // ends Aborted.
            this.State = this.aborted ? TransferState.Aborted : done ? TransferState.Succeeded : TransferState.Failed;
            // Reached only on a normal return; when Execute throws, TransferManager reports the
            // error and calls NotifyFinished instead.
            messageHandler.NotifyFinished(this);
        }

        public virtual void Abort()
        {
            this.aborted = true;
        }

        /// <summary>The transfer's own work; false where it failed (the error reported).</summary>
        protected abstract bool Download(ITransferMessageHandler messageHandler);

        /// <summary>Writes the file to the device through its connection's file services, reporting progress; false where it failed.</summary>
        protected bool WriteFile(ITransferMessageHandler messageHandler, string path, byte[] content)
        {
            // Progress is reported only as 0 of 100 before the write and 100 of 100 after it, with
            // the file path as the key's argument.
            messageHandler.NotifyProgress(this, 0, 100, string.Format(CultureInfo.InvariantCulture, WritingFile, path));
            IResult written = SystemManager.GetService<IDeviceFileServices>().WriteFile(SystemManager.GetService<IConnectionManager>().GetConnection(this.Device), path, content, null);
            if (written.HasError)
            {
                messageHandler.NotifyError(this, string.Format(CultureInfo.InvariantCulture, NotWritten, path));
                return false;
            }

            messageHandler.NotifyProgress(this, 100, 100, string.Format(CultureInfo.InvariantCulture, WritingFile, path));
            return true;
        }

        /// <summary>Sets a state where wanted; false where that fails (the error reported).</summary>
        private bool SetState(ITransferMessageHandler messageHandler, bool wanted, System.Func<bool> fails)
        {
            // Because of the short-circuit, fails() is invoked only when the step is wanted, so an
            // unwanted step makes no device call.
            if (wanted && fails())
            {
                messageHandler.NotifyError(this, StateNotSet);
                return false;
            }

            return true;
        }
    }
}
