namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>Target system of a firmware file.</summary>
    public enum TargetType
    {
        NotAssigned,
        DCTRL,
        DTM,
        MDS,
        Altivar,
        PPCADA,
        CPCADA,
        MotecS,
        I500Module,
    }
}
