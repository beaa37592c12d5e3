using System;
using System.Threading.Tasks;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.ServiceDataUpload.Contracts.FunctionExtensions;
using Lanrovel.Engineering.ServiceDataUpload.Contracts.Model;
using Lanrovel.Engineering.ServiceDataUpload.Contracts.Strategies;
using Lanrovel.Model.Device;

namespace Lanrovel.AddIn.Device8400
{
    /// <summary>
    /// Reads a device's logbook in the background through the logbook strategy of its family: each
    /// entry read comes with <see cref="LogbookEntriesAdded"/>, the logbook with the entries read with
    /// <see cref="LogbookEntriesReady"/> once the read has ended (not after an abort).
    /// </summary>
    public abstract class LogReaderBase : ILogbookReaderObserver, IDisposable
    {
        private ILogbookStrategy strategy;
        private LogbookReaderState state;

        public event EventHandler<LogbookDataEventArgs> LogbookEntriesAdded;

        public event EventHandler<LogbookDataEventArgs> LogbookEntriesReady;

        /// <summary>Takes the logbook strategy of the device.</summary>
        public virtual void Init(IDevice device)
        {
            this.strategy = SystemManager.GetService<IDeviceStrategyManager>().GetStrategy<ILogbookStrategy>(device);
        }

        public void Dispose()
        {
            this.Stop();
        }

        void ILogbookReaderObserver.OnStateChanged(LogbookReaderState state, object data, object error)
        {
            this.state = state;
        }

        void ILogbookReaderObserver.OnItemRead(ILogbookItem item)
        {
            this.LogbookEntriesAdded?.Invoke(this, new LogbookDataEventArgs(new[] { item }));
        }

        void ILogbookReaderObserver.OnProgressChanged(int maximum, int current)
        {
        }

        protected void Start()
        {
            ILogbookStrategy reader = this.strategy;
            Task.Run(() =>
            {
                ILogbook logbook = reader.Read(this);
                if (this.state != LogbookReaderState.Aborted)
                {
                    this.LogbookEntriesReady?.Invoke(this, new LogbookDataEventArgs(logbook.Items, logbook));
                }
            });
        }

        /// <summary>Aborts a running read and lets the strategy go.</summary>
        protected void Stop()
        {
            this.strategy?.Abort();
            this.strategy = null;
        }
    }
}
