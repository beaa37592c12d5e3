using Lanrovel.Engineering.Firmware.Contracts.Model;

namespace Lanrovel.OSLoader.Contracts
{
    /// <summary>The wizard's controller: it tells the developer pages about a newly chosen firmware.</summary>
    public interface IMyWizardControllerEx
    {
        void UpdateDevelopControls(IFirmware firmware);
    }
}
