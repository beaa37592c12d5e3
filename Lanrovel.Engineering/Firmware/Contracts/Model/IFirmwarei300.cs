/*
 * Adds, on top of the shared boot protocol and multi-controller handling, the firmware type, the
 * firmware and config file paths, and switches for erasing external flash, the device check and
 * the option unit's boot loader check.
 */
namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>A firmware of the i300/i400/i500 family, loaded through the boot loader.</summary>
    public interface IFirmwarei300 : IFirmware, IBootProtocol8400, IMultipleControllerHandling
    {
        string FirmwareType { get; }

        bool IsBootLoader { get; }

        string FullFileName { get; }

        string FullConfigFileName { get; }

        bool EraseExternalFlash { get; }

        bool DoFirmwareDeviceCheck { get; }

        string StoreEepromFile { get; }

        int TypeOfExtendedFormat { get; }

        bool CheckOptionUnitBootLoaderVersion { get; }

        string BootLoaderOptionUnitIdentMinVersion { get; }
    }
}
