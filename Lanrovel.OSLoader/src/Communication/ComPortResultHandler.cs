namespace Lanrovel.OSLoader.Communication
{
    /// <summary>A byte read from the serial port, if one came.</summary>
    internal class ComPortResultHandler : IComPortResultHandler
    {
        public bool Result { get; set; }

        public byte Value { get; set; }
    }
}
