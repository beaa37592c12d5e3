using Lanrovel.Engineering.Communication.Contracts.Model;

namespace Lanrovel.Gui.DeviceInsertionControls.Online
{
    /// <summary>A connection at which the identification looks for a device.</summary>
    public class IdentificationInfo
    {
        public IdentificationInfo(IConnection connection)
        {
            this.Connection = connection;
        }

        public IConnection Connection { get; }
    }
}
