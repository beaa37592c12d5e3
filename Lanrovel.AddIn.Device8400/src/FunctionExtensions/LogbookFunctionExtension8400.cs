/*
 * Adapts a LogReader to the logbook extension contract for one device. Reading creates the reader
 * when needed, initialises it with the context device and starts it, and the reader's events are
 * re-raised with this object as the sender. The reader is closed once entries are ready or the
 * read is aborted, and disposing disposes it.
 */
using System;
using Lanrovel.AddIn.Device8400.Logbook;
using Lanrovel.Engineering.ServiceDataUpload.Contracts.FunctionExtensions;
using Lanrovel.Model.Device;

namespace Lanrovel.AddIn.Device8400.FunctionExtensions
{
    public class LogbookFunctionExtension8400 : ILogbookFunctionExtension, IDisposable
    {
        /// <summary>
        /// Created on the first read and reused by later reads, by Abort and by Dispose.
        /// </summary>
        private LogReader logReader;

        public LogbookFunctionExtension8400()
        {
        }

        public object Context { get; set; }

        public event EventHandler<LogbookDataEventArgs> LogbookEntriesReady;

        public event EventHandler<LogbookDataEventArgs> LogbookEntriesAdded;

        public event EventHandler LogbookAborted;

        public void ReadLogbookEntries()
        {
            if (logReader == null)
            {
                logReader = new LogReader();
            }

            // These handlers are removed before being added on every call, so reading again on the
            // same instance raises each event only once.
            logReader.LogbookEntriesAdded -= new EventHandler<LogbookDataEventArgs>(logReader_LogbookEntriesAdded);
            logReader.LogbookEntriesReady -= new EventHandler<LogbookDataEventArgs>(logReader_LogbookEntriesReady);
            logReader.LogbookEntriesAdded += new EventHandler<LogbookDataEventArgs>(logReader_LogbookEntriesAdded);
            logReader.LogbookEntriesReady += new EventHandler<LogbookDataEventArgs>(logReader_LogbookEntriesReady);

            // A context that is not a device is passed on as null.
            logReader.Init(Context as IDevice);
            logReader.StartLogbook();
        }

        private void logReader_LogbookEntriesReady(object sender, LogbookDataEventArgs e)
        {
            if (LogbookEntriesReady != null)
            {
                LogbookEntriesReady(this, e);
            }

            // Closed only after the subscribers have handled the entries.
            logReader.Close(true);
        }

        private void logReader_LogbookEntriesAdded(object sender, LogbookDataEventArgs e)
        {
            if (LogbookEntriesAdded != null)
            {
                LogbookEntriesAdded(this, e);
            }
        }
   
        /// <summary>
        /// Requires an earlier ReadLogbookEntries, because the reader is created only there. The
        /// reader is closed before LogbookAborted is raised.
        /// </summary>
        public void Abort()
        {
            logReader.Close(true);
            if (LogbookAborted != null)
            {
                LogbookAborted(this, new EventArgs());                
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (logReader != null)
                {
                    logReader.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
