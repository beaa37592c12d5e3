namespace Lanrovel.OSLoader.Communication
{
    /// <summary>A byte read from the serial port, if one came.</summary>
    public interface IComPortResultHandler
    {
        bool Result { get; }

        byte Value { get; }
    }
}
