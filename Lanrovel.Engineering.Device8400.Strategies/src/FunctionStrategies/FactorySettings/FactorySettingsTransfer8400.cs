/*
 * Runs the factory-settings transfer of an 8400 drive. It writes the value 1 to each picked
 * command parameter, one after another, and reports progress after each write. A missing parameter
 * or a failed write ends the run as Failed and reports the error. Abort, called from another
 * thread, ends it as Aborted before the next command. The message handler is always told when the
 * run finishes.
 */
using System;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.Device8400.Strategies.Properties;
using Lanrovel.Engineering.FactorySettings.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies.FactorySettings
{
    /// <summary>
    /// Loads the factory settings of an online drive: writes 1 to each device command picked, in
    /// their order. It runs alone, as the drive's parameters change under it.
    /// </summary>
    internal class FactorySettingsTransfer8400 : IFactorySettingsTransfer
    {
        /// <summary>
        /// Volatile so that a flag set by Abort on another thread is seen by the loop running in
        /// Execute.
        /// </summary>
        private volatile bool isAborted;

        public IDevice Device { get; set; }

        public ResetOptionSelection8400 ResetOptionSelections { get; set; }

        public TransferState State { get; private set; }

        public bool IsSequential => true;

        public void Execute(ITransferMessageHandler messageHandler)
        {
            this.State = TransferState.InProgress;
            // Cleared at the start so that an abort from an earlier run does not stop this one.
            this.isAborted = false;
            try
            {
                var parameterManager = SystemManager.GetService<IParameterManager>();
                // A null selection throws inside the try and so ends as Failed. An empty list of
                // commands ends as Succeeded without writing anything.
                ReadOnlyCollection<CodeId> commands = this.ResetOptionSelections.Commands;
                for (int index = 0; index < commands.Count; index++)
                {
                    // The flag is checked only before each command, so a write already in progress
                    // completes first.
                    if (this.isAborted)
                    {
                        throw new TransferAbortedException();
                    }

                    IParameter parameter = parameterManager.GetParameter(this.Device, commands[index]);
                    if (parameter == null)
                    {
                        // Commands already written stay written; the transfer stops at the first
                        // parameter the drive lacks.
                        throw new Exception(string.Format(CultureSettings.RegionalSettings, Resources.ParameterNotFoundAtTarget, commands[index]));
                    }

                    IParameterResult result = parameterManager.Write(parameterManager.CreateParameterValue(parameter, 1));
                    if (result.HasError)
                    {
                        throw new Exception(result.Error.ToString());
                    }

                    // For example, with three commands, progress after the second write is
                    // reported as 2 of 3.
                    messageHandler.NotifyProgress(this, index + 1, commands.Count, parameter.FullName);
                }

                this.State = TransferState.Succeeded;
            }
            catch (TransferAbortedException)
            {
                // An abort is not passed to NotifyError; the Aborted state is its only sign.
                this.State = TransferState.Aborted;
            }
            catch (Exception e)
            {
                this.State = TransferState.Failed;
                messageHandler.NotifyError(this, e.Message);
            }

            // Reached after success, abort and failure alike, so the handler gets exactly one
            // finish notice per run.
            messageHandler.NotifyFinished(this);
        }

        public void Abort()
        {
            this.isAborted = true;
        }
    }
}
