using Lanrovel.Engineering.Firmware.Contracts.Model;

namespace Lanrovel.OSLoader.Contracts
{
    /// <summary>A wizard page of an add-in, for developers; it decides for which firmware it shows.</summary>
    public interface IDeveloperControl
    {
        bool Suitable(IFirmware firmware);

        bool Show(IFirmware firmware);

        void Enable(IFirmware firmware);
    }
}
