using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lanrovel.Engineering;
using Lanrovel.Engineering.ConnectionManager.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Model.Device;

namespace CommissioningSequence.Services
{
    /// <summary>
    /// Watches parameters of a drive for a step: once initialized with the drive, it reads each registered parameter
    /// every half second while the drive is online and hands each result to the handlers of that parameter.
    /// </summary>
    public class ParameterMonitorComponent
    {
        private const int Period = 500;

        private readonly Dictionary<IndexId, EventHandler<ParameterResultEventArgs>> handlers = new Dictionary<IndexId, EventHandler<ParameterResultEventArgs>>();
        private IDevice device;
        private Timer timer;

        public void Register(IndexId indexId, EventHandler<ParameterResultEventArgs> handler)
        {
            lock (this.handlers)
            {
                this.handlers.TryGetValue(indexId, out EventHandler<ParameterResultEventArgs> registered);
                this.handlers[indexId] = registered + handler;
            }
        }

        public void Initialize(IDevice device)
        {
            this.device = device;
            this.timer?.Dispose();
            this.timer = new Timer(state => this.Poll(), null, Timeout.Infinite, Timeout.Infinite);
            this.timer.Change(0, Timeout.Infinite);
        }

        private void Poll()
        {
            KeyValuePair<IndexId, EventHandler<ParameterResultEventArgs>>[] watched;
            lock (this.handlers)
            {
                watched = this.handlers.ToArray();
            }

            try
            {
                if (watched.Length > 0 && SystemManager.GetService<IConnectionManager>().GetConnectionState(this.device) == ConnectionState.Online)
                {
                    var parameters = SystemManager.GetService<IIndexParameterManager>();
                    foreach (KeyValuePair<IndexId, EventHandler<ParameterResultEventArgs>> entry in watched)
                    {
                        IParameter parameter = parameters.GetParameter(this.device, entry.Key);
                        if (parameter != null)
                        {
                            entry.Value(this, new ParameterResultEventArgs(parameters.Read(parameter)));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A read that fails on its way (the connection going down) is tried again with the next round; on the
                // timer's thread it would end the program.
            }

            this.timer.Change(Period, Timeout.Infinite);
        }
    }
}
