using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Starts the application (PLC program) of the selected online device.</summary>
    public class RunPlcCommand : ApplicationStateCommand
    {
        public RunPlcCommand()
            : base(ApplicationState.Running)
        {
        }
    }
}
