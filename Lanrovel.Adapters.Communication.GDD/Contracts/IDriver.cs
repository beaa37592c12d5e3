namespace Lanrovel.Adapters.Communication.GDD.Contracts
{
    /// <summary>A driver of a direct interface, loaded by the GDD adapter from its drivers folder.</summary>
    public interface IDriver
    {
    }
}
