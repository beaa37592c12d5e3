namespace Lanrovel.AddIn.Device8400.Logbook
{
    /// <summary>Reads the logbook once <see cref="StartLogbook"/> is called.</summary>
    public class LogReader : LogReaderBase
    {
        public void StartLogbook()
        {
            this.Start();
        }

        /// <summary>Ends the reader; a running read is aborted where abort is set.</summary>
        public void Close(bool abort)
        {
            if (abort)
            {
                this.Stop();
            }
        }
    }
}
