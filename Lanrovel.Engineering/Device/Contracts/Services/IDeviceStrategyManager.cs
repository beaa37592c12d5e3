namespace Lanrovel.Engineering.Device.Contracts.Services
{
    /// <summary>Keeps the strategies of the device families.</summary>
    public interface IDeviceStrategyManager
    {
    }
}
