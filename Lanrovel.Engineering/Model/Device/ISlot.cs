namespace Lanrovel.Model.Device
{
    /// <summary>A place of a device that takes a module of one type.</summary>
    public interface ISlot
    {
        string DisplayName { get; }

        /// <summary>The kind of module the slot takes, e.g. "MCI8400".</summary>
        string Type { get; }
    }
}
