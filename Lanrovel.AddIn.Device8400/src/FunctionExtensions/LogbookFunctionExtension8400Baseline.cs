/*
 * Wraps the baseline LogReader for one device and re-raises its events with itself as the sender.
 * It destroys the reader when entries are ready or on abort. Unlike the other logbook extension,
 * reading only initialises the reader with the context device and makes no separate start call.
 */
using System;
using Lanrovel.AddIn.Device8400.LogbookBaseline;
using Lanrovel.Engineering.ServiceDataUpload.Contracts.FunctionExtensions;
using Lanrovel.Model.Device;

namespace Lanrovel.AddIn.Device8400.FunctionExtensions {
    public class LogbookFunctionExtension8400Baseline : ILogbookFunctionExtension, IDisposable {
        private LogReader logReader;

        public LogbookFunctionExtension8400Baseline()
        {
        }

        public object Context { get; set; }

        public event EventHandler<LogbookDataEventArgs> LogbookEntriesReady;

        public event EventHandler<LogbookDataEventArgs> LogbookEntriesAdded;

        public event EventHandler LogbookAborted;

        public void ReadLogbookEntries() {
            if( logReader == null ) {
                logReader = new LogReader();
            }

            // Removing before adding keeps exactly one subscription per handler across repeated
            // reads on this instance.
            logReader.LogbookEntriesAdded -= new EventHandler<LogbookDataEventArgs>( logReader_LogbookEntriesAdded );
            logReader.LogbookEntriesReady -= new EventHandler<LogbookDataEventArgs>( logReader_LogbookEntriesReady );
            logReader.LogbookEntriesAdded += new EventHandler<LogbookDataEventArgs>( logReader_LogbookEntriesAdded );
            logReader.LogbookEntriesReady += new EventHandler<LogbookDataEventArgs>( logReader_LogbookEntriesReady );

            logReader.Init( Context as IDevice );
        }

        private void logReader_LogbookEntriesReady( object sender, LogbookDataEventArgs e ) {
            // The reader is destroyed before subscribers are notified, the reverse order of the
            // other logbook extension.
            logReader.Destroy();
            if( LogbookEntriesReady != null ) {
                LogbookEntriesReady( this, e );
            }
        }

        private void logReader_LogbookEntriesAdded( object sender, LogbookDataEventArgs e ) {
            if( LogbookEntriesAdded != null ) {
                LogbookEntriesAdded( this, e );
            }
        }

        /// <summary>
        /// Needs an earlier ReadLogbookEntries, because the reader is created there.
        /// </summary>
        public void Abort() {
            logReader.Destroy();
            if( LogbookAborted != null ) {
                LogbookAborted( this, new EventArgs() );
            }
        }
       
        /// <summary>
        /// Only the reader is released, and nothing happens when no read ever created it.
        /// </summary>
        protected virtual void Dispose( bool disposing ) {
            if( disposing ) {
                if( logReader != null ) {
                    logReader.Dispose();
                }
            }
        }

        public void Dispose() {
            Dispose( true );
            GC.SuppressFinalize( this );
        }
    }
}
