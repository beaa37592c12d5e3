using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Stops the application (PLC program) of the selected online device.</summary>
    public class StopPlcCommand : ApplicationStateCommand
    {
        public StopPlcCommand()
            : base(ApplicationState.Stopped)
        {
        }
    }
}
