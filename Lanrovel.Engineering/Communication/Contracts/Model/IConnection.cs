namespace Lanrovel.Engineering.Communication.Contracts.Model
{
    /// <summary>A connection to one device on a channel.</summary>
    public interface IConnection
    {
        IChannel Channel { get; }

        bool IsOpen { get; }

        Credentials Credentials { get; set; }
    }
}
