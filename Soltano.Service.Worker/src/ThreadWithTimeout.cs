using System;
using System.Threading;
namespace Soltano.Service.Worker
{
    /// <summary>
    /// This helper class stores information about a thread and its starting timestamp and desired timeout.
    /// A timeout can be set for all created threads of a function
    /// </summary>
    public class ThreadWithTimeout
    {
        /// <summary>
        /// Thread handle
        /// </summary>
        public Thread Thread;

        /// <summary>
        /// Thread start time
        /// </summary>
        private readonly DateTime _start;

        /// <summary>
        /// max processing duration of the thread
        /// </summary>
        private readonly TimeSpan _totalTimeout;

        /// <summary>
        /// Create a thread with a specific timeout. The timeout will start when the thread class is created
        /// </summary>
        /// <param name="thread">Thread handle</param>
        /// <param name="timeout">Thread processing time</param>
        public ThreadWithTimeout(Thread thread, TimeSpan timeout)
        {
            Thread = thread;
            // The timeout is counted from the creation of this object, not from when the thread
            // starts. DateTime.Now is local time, so a clock or daylight-saving change moves the
            // remaining time.
            _start = DateTime.Now;
            _totalTimeout = timeout;
        }

        /// <summary>
        /// Return the remaining timeout for the thread
        /// </summary>
        /// <returns>TimeSpan of the still available time of the thread processing</returns>
        public TimeSpan RemainingTimeout()
        {
            // This can be negative once the timeout has passed. For example, a 5 s timeout checked
            // after 7 s gives -2 s, which callers must handle before passing it as a wait time.
            return _totalTimeout - (DateTime.Now - _start);
        }
    }
}
