namespace Lanrovel.Engineering.Communication.Contracts.Model
{
    /// <summary>An item definition added to a channel, whose changes the channel reports.</summary>
    public interface IItem
    {
        IConnection Connection { get; }
    }
}
