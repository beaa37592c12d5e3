using Lanrovel.Model.Device;

namespace Lanrovel.AddIn.Device8400.LogbookBaseline
{
    /// <summary>Reads the logbook of a BaseLine-format drive as soon as it is given the device.</summary>
    public class LogReader : LogReaderBase
    {
        public override void Init(IDevice device)
        {
            base.Init(device);
            this.Start();
        }

        /// <summary>Aborts a running read and ends the reader.</summary>
        public void Destroy()
        {
            this.Stop();
        }
    }
}
