namespace Lanrovel.Engineering.GciManager.Contracts.Model
{
    /// <summary>A connection to a device's services (its file system), opened by the GCI manager.</summary>
    public interface IGciConnection
    {
    }
}
