namespace Lanrovel.Engineering.IoLink.Contracts.Model
{
    /// <summary>The IO-Link ports (terminals) of a device.</summary>
    public interface IIoLinkDeviceCapabilities
    {
        /// <summary>The port's capabilities; null where the device has no such port.</summary>
        ITerminalCapabilities GetTerminalCapabilities(int terminalNumber);
    }
}
