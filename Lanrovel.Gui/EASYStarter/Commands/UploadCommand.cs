using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Strategies;
using Lanrovel.Engineering.ProjectManager.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>
    /// Uploads the parameter set of the selected online device, through its parameter set upload,
    /// into its project device: the offline device linked with it, made and linked where there is
    /// none yet.
    /// </summary>
    public class UploadCommand : ParameterSetTransferCommand
    {
        public override bool CanExecute(object parameter)
        {
            IDevice device = SelectedDevice;
            return IsOnline(device) && Strategy<IParameterSetUpload>(device)?.HasParameterSetUpload == true;
        }

        public override void Execute(object parameter)
        {
            IDevice device = SelectedDevice;
            var uploaded = Strategy<IParameterSetUpload>(device).UploadParameterSet(new TracedNotification());
            IDevice projectDevice = Links.GetLinkedDevice(device);
            if (projectDevice == null)
            {
                projectDevice = SystemManager.GetService<IDeviceManager>().CreateDevice(SystemManager.GetService<IDescriptionManager>().GetDescription(device).Identity.EncodedType);
                var projectManager = SystemManager.GetService<IProjectManager>();
                projectManager.Insert(projectManager.CurrentProject, projectDevice);
                Links.AddDeviceLink(device, projectDevice, true);
            }

            ParameterManager.Write(ValuesOf(projectDevice, uploaded), Engineering.Parameter.Contracts.Model.ParameterValueDataSource.Communication);
        }
    }
}
