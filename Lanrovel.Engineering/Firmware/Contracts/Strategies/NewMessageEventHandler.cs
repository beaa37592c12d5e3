using Lanrovel.Engineering.Firmware.Contracts.Model;

namespace Lanrovel.Engineering.Firmware.Contracts.Strategies
{
    /// <summary>A download has a new message.</summary>
    public delegate void NewMessageEventHandler(IMessageHandler message);
}
