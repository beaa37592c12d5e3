using System;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using Soltano.Logger;
using Soltano.Service.Wcf;
using Soltano.Service.Worker;

namespace Soltano.Service.Host
{
    /// <summary>
    /// Runs the service: the worker, which loads the drivers beside it, and its WCF front end on
    /// net.pipe://localhost/SOLTANOService, until Enter, Ctrl+C or SIGTERM.
    /// </summary>
    public static class Program
    {
        /// <summary> the worker and its WCF front end, joined and started; the front end's host is open </summary>
        public static SoltanoServerWcf Start(Logging log)
        {
            var worker = new SoltanoServerWorker(log);
            var service = new SoltanoServerWcf(worker, log);
            worker.SetInterface(service);
            worker.OnStart();
            service.OnStart("");
            return service;
        }

        private static void Main()
        {
            var log = new Logging("Soltano.Service");
            var service = Start(log);
            Console.WriteLine("Soltano service started on net.pipe://localhost/SOLTANOService; Enter, Ctrl+C or SIGTERM stops it.");

            var stop = new ManualResetEvent(false);
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            new Thread(() => { UnixSignal.WaitAny(signals); stop.Set(); }) { IsBackground = true }.Start();
            new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();
            service.OnStop();
            log.Shutdown();
            Console.WriteLine("Soltano service stopped.");
        }
    }
}
