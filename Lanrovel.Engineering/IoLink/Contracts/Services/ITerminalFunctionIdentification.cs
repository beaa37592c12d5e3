using Lanrovel.Engineering.IoLink.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.IoLink.Contracts.Services
{
    /// <summary>Identifies the IO-Link devices connected to the ports of a device.</summary>
    public interface ITerminalFunctionIdentification
    {
        TerminalIdentifierValues DetermineIdentifierValues(IDevice device, int terminalNumber);
    }
}
