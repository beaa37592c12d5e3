namespace Lanrovel.Engineering.ApplicationData.Contracts.Model
{
    /// <summary>The kinds of application data, as <see cref="ApplicationDataType"/> numbers them.</summary>
    public static class ApplicationIndexes
    {
        /// <summary>A parameter set file.</summary>
        public const int ParameterSet_Param = 1;

        /// <summary>A parameter snapshot of a 9400 device.</summary>
        public const int ParameterSet_9400Snapshot = 2;

        /// <summary>The Lforce project files of a controller (PLC and visualisation exports).</summary>
        public const int OS_Firmware = 3;

        /// <summary>A device application (LDA) with the files of a drive.</summary>
        public const int OS_9400PowerFirmware = 4;

        /// <summary>A program (.bin).</summary>
        public const int OS_Firmware_9400 = 5;

        /// <summary>Curve data that the launcher loads (.lc9).</summary>
        public const int OS_LauncherApplication = 6;

        /// <summary>A curve file of LC7 format (.lc7).</summary>
        public const int OS_Firmware_Curve = 7;
    }
}
