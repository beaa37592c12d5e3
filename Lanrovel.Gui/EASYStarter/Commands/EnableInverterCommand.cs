using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Enables the controller (inverter) of the selected online device.</summary>
    public class EnableInverterCommand : ControllerStateCommand
    {
        public EnableInverterCommand()
            : base(ControllerState.Enabled)
        {
        }
    }
}
