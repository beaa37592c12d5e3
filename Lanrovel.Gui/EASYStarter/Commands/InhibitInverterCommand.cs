using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Inhibits the controller (inverter) of the selected online device.</summary>
    public class InhibitInverterCommand : ControllerStateCommand
    {
        public InhibitInverterCommand()
            : base(ControllerState.Inhibited)
        {
        }
    }
}
