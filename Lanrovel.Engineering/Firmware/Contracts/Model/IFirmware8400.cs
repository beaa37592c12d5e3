/*
 * Gathers what a download needs for each controller: hardware interface ids for CU, BU, the second
 * control unit and Mci1, boot loader min and max versions each paired with a flag saying whether
 * to check it, and one DoSomething code per flash target. Presence flags name the optional
 * controllers, and BaseUnitRestart and SecondControlUnitRestart give a restart value for those two
 * units.
 */
namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>A firmware of the 8400 family, loaded through the boot loader of each controller.</summary>
    public interface IFirmware8400 : IFirmware, IBootProtocol8400, IMultipleControllerHandling
    {
        uint BaseUnitRestart { get; }

        uint SecondControlUnitRestart { get; }

        bool HasSecondControlUnit { get; }

        bool HasMci1 { get; }

        bool IsMci { get; }

        bool IsMotec { get; }

        string FullConfigFileName { get; }

        uint HardwareInterfaceIdControlUnit { get; }

        uint HardwareInterfaceIdBaseUnit { get; }

        uint HardwareInterfaceIdSecondControlUnit { get; }

        uint HardwareInterfaceIdMci1 { get; }

        bool CheckCUBootLoaderVersion { get; }

        /// <summary>
        /// The max check has its own flag apart from CheckCUBootLoaderVersion, so the upper bound
        /// can be checked or skipped independently of the lower one.
        /// </summary>
        bool CheckCuBootLoaderMaxVersion { get; }

        uint BootLoaderCUMinVersion { get; }

        uint BootLoaderCuMaxVersion { get; }

        bool CheckBUBootLoaderVersion { get; }

        bool CheckBuBootLoaderMaxVersion { get; }

        uint BootLoaderBUMinVersion { get; }

        uint BootLoaderBuMaxVersion { get; }

        bool CheckMciBootLoaderVersion { get; }

        bool CheckMciBootLoaderMaxVersion { get; }

        uint BootLoaderMciMinVersion { get; }

        uint BootLoaderMciMaxVersion { get; }

        /// <summary>What to do with the internal flash of the control unit; 2 means nothing.</summary>
        int DoSomethingInternalCU { get; }

        int DoSomethingExternalCU { get; }

        int DoSomethingBU { get; }

        int DoSomethingSecondCU { get; }

        int DoSomethingMci1 { get; }
    }
}
