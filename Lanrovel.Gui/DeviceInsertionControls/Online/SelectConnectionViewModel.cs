using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.WpfInfrastructure;
using Lanrovel.Model.Device;

namespace Lanrovel.Gui.DeviceInsertionControls.Online
{
    /// <summary>The communication path of a device, shown while its page is loaded.</summary>
    public class SelectConnectionViewModel : BindableObject
    {
        private readonly IDevice device;
        private string communicationPath;

        public SelectConnectionViewModel(IDevice device)
        {
            this.device = device;
        }

        /// <summary>The channel through which the device is reached; empty while it has no connection.</summary>
        public string CommunicationPath
        {
            get
            {
                return this.communicationPath;
            }

            private set
            {
                this.communicationPath = value;
                this.OnPropertyChanged();
            }
        }

        public void Load()
        {
            IConnection connection = SystemManager.GetService<IConnectionManager>()?.GetConnection(this.device);
            this.CommunicationPath = connection?.Channel.GetDisplayName() ?? string.Empty;
        }

        public void Unload()
        {
            this.CommunicationPath = null;
        }
    }
}
