namespace Lanrovel.Engineering.Communication.Contracts.Model
{
    /// <summary>The new values of items of a channel, each with its item or its error.</summary>
    public class OnDataChangeEventArgs : ChannelEventArgs
    {
        public OnDataChangeEventArgs(IChannel channel, ReadOnlyCollection<IResult<IItem, object>> results)
            : base(channel)
        {
            this.Results = results;
        }

        public ReadOnlyCollection<IResult<IItem, object>> Results { get; }
    }
}
