using System;
using System.Windows.Forms;
using System.Windows.Input;
using Engineering.ComponentModel.FunctionStrategies;
using Lanrovel.Engineering;
using Lanrovel.Engineering.ConnectionManager.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.DataTransferManager.Contracts.Services;
using Lanrovel.Engineering.Navigator.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>
    /// A command of the tool's menus and toolbars, for the views to bind: it acts on the element
    /// selected in the navigator through the service that does its work. Its keys (Windows Forms
    /// key and modifiers) are its shortcuts; none where it has none.
    /// </summary>
    public abstract class CommandBase : ICommand
    {
        protected CommandBase(Keys shortcut = Keys.None, Keys alternateShortcut = Keys.None)
        {
            this.Shortcut = shortcut;
            this.AlternateShortcut = alternateShortcut;
        }

        /// <summary>Raised when WPF's command manager asks the views to query CanExecute again.</summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public virtual bool IsVisible => true;

        public Keys Shortcut { get; }

        public Keys AlternateShortcut { get; }

        protected static INavigator Navigator => SystemManager.GetService<INavigator>();

        /// <summary>The device selected in the navigator; null when the selection is no device.</summary>
        protected static IDevice SelectedDevice => Navigator?.SelectedElement as IDevice;

        public abstract bool CanExecute(object parameter);

        public abstract void Execute(object parameter);

        protected static bool IsOnline(IDevice device)
        {
            return device != null && SystemManager.GetService<IConnectionManager>()?.GetConnectionState(device) == ConnectionState.Connected;
        }

        /// <summary>The device's function strategy of the type; null without a device or strategy.</summary>
        protected static T FunctionStrategy<T>(IDevice device)
            where T : class, IFunctionStrategy
        {
            return device == null ? null : SystemManager.FunctionStrategyManager.GetFunctionStrategy<T>(device);
        }

        /// <summary>Runs the transfer in the background; its errors are traced.</summary>
        protected static void Run(ITransfer transfer)
        {
            var dataTransferManager = SystemManager.GetService<IDataTransferManager>();
            ITransferProcess process = dataTransferManager.CreateTransferProcess();
            dataTransferManager.Add(process, transfer);
            dataTransferManager.Start(process, new TracedMessages());
        }

        /// <summary>Traces the errors of a transfer.</summary>
        private sealed class TracedMessages : ITransferMessageHandler
        {
            private readonly ITracing tracing;

            public TracedMessages()
            {
                this.tracing = SystemManager.GetTracing(this);
            }

            public void NotifyProgress(ITransfer transfer, int current, int maximum, string text)
            {
            }

            public void NotifyError(ITransfer transfer, string error)
            {
                this.tracing.Error("{0}: {1}", transfer.Device, error);
            }

            public void NotifyMessage(ITransfer transfer, string message, bool isWarning)
            {
                this.tracing.Info("{0}: {1}", transfer.Device, message);
            }

            public void NotifyFinished(ITransfer transfer)
            {
            }
        }
    }
}
